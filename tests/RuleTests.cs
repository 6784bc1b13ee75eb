// The rules the jobs rest on, grouped by part.
using System.IO;
using BepInEx.Configuration;
using PrivoNex;
using PrivoNex.Cart;
using UnityEngine;
using Xunit;

public class ConfigTests : Play
{
    public ConfigTests(Loaded loaded) : base(loaded) { }

    /// <summary>
    /// The eight values are always returned in this order, so each preset check compares position
    /// by position.
    /// </summary>
    static float[] Speeds() => new[] { Cfg.MaxSpeed, Cfg.MinSpeed, Cfg.CornerSpeed, Cfg.StairsSpeed, Cfg.DoorSpeed, Cfg.Lookahead, Cfg.StairsLookahead, Cfg.StairsUpAssist };

    [Fact]
    public void CartSpeedSwitchesAllEightValuesTogetherAndAnUnknownValueGivesNormal()
    {
        // The defaults are the Normal set; Slow lowers every value, for example MaxSpeed 4.5 to
        // 3.0, and Fast raises it to 5.0.
        Assert.Equal(new[] { 4.5f, 0.8f, 3.0f, 2.0f, 2.5f, 1.6f, 0.6f, 1.2f }, Speeds());
        Cfg.CartSpeed.Value = "Slow";
        Assert.Equal(new[] { 3.0f, 0.6f, 2.0f, 1.5f, 1.8f, 1.2f, 0.5f, 1.0f }, Speeds());
        Cfg.CartSpeed.Value = "Fast";
        Assert.Equal(new[] { 5.0f, 1.0f, 3.5f, 2.5f, 3.0f, 2.0f, 0.7f, 1.4f }, Speeds());

        ConfigEntry<string> bound = Cfg.CartSpeed;
        // A separately bound file lets CartSpeed hold Warp, which matches no preset, so the
        // getters must fall back to the Normal values.
        Cfg.CartSpeed = new ConfigFile(Path.Combine(Loaded.Root, "other.cfg"), false).Bind("Cart", "CartSpeed", "Warp", "");
        try { Assert.Equal(new[] { 4.5f, 0.8f, 3.0f, 2.0f, 2.5f, 1.6f, 0.6f, 1.2f }, Speeds()); }
        finally { Cfg.CartSpeed = bound; }
    }

    [Fact]
    public void PatientAndSensitiveDoubleOrShortenTheTimings()
    {
        Assert.Equal((2f, 1f, 2.5f, 25f), (Cfg.BlockedReplanTime, Cfg.ClearTimeBeforeResume, Cfg.StuckTimeout, Cfg.BlockedAreaLifetime));
        Cfg.PathBlocked.Value = "Patient";
        Cfg.StuckHandling.Value = "Sensitive";
        // With both set, replan and clear times double (2 to 4, 1 to 2), while the stuck timeout
        // drops from 2.5 to 1.5 and the blocked-area lifetime from 25 to 15.
        Assert.Equal((4f, 2f, 1.5f, 15f), (Cfg.BlockedReplanTime, Cfg.ClearTimeBeforeResume, Cfg.StuckTimeout, Cfg.BlockedAreaLifetime));
    }

    [Fact]
    public void TheTwoExtractionChoicesAreOpposites()
    {
        // FurthestFromTruck is the default, and the two flags are always opposite.
        Assert.True(Cfg.ExtractionFurthestFromTruck && !Cfg.ExtractionClosestToCart);
        Cfg.ExtractionChoice.Value = "ClosestToCart";
        Assert.True(!Cfg.ExtractionFurthestFromTruck && Cfg.ExtractionClosestToCart);
    }
}

public class ChatTests : Play
{
    public ChatTests(Loaded loaded) : base(loaded) { }

    [Theory]
    [InlineData("!")]
    [InlineData("!dance now")]
    [InlineData("cart claim")]
    public void LinesThatAreNoCommandStayOrdinaryChat(string line)
    {
        Say("Bob", line);
        Assert.Equal("[chat] Bob: " + line, Out.Trim());
    }

    [Fact]
    public void SpacesAndUpperCaseStillMakeACommand()
    {
        // Extra spaces and upper case are ignored, both in the prefix and in the command word.
        Say("Bob", "   !CART    Claim  ");
        Assert.Contains("cart 'Cart' claimed by Bob", Out);
    }

    [Fact]
    public void NothingIsParsedWithCommandsOff()
    {
        Cfg.ChatCommands.Value = false;
        Say("Bob", "!cart claim");
        Assert.Equal("[chat] Bob: !cart claim", Out.Trim());
    }
}

public class ClaimTests : Play
{
    public ClaimTests(Loaded loaded) : base(loaded) { }

    [Fact]
    public void TheClaimOnADestroyedCartIsDroppedSoItsOwnerMayClaimAnother()
    {
        Say("Alice", "!cart claim");
        // Destroying the claimed cart drops the claim, so truck is refused until Alice claims the
        // new cart at the origin.
        Object.Destroy(Cart.gameObject);
        Host.Cart("Second Cart", new Vector3(0f, 0f, 0f), false);
        Run(2f);
        Say("Alice", "!cart truck");
        Assert.Contains("refused for Alice: no claimed cart", Out);
        Run(2f);
        ToTheTruck("Alice");
        Assert.Contains("cart 'Second Cart' claimed by Alice", Out);
        Assert.Contains("cart -> Truck for Alice", Out);
    }

    [Fact]
    public void TakingACartOverHaltsIt()
    {
        Cfg.CartOverrideClaims.Value = true;
        ToTheTruck("Alice");
        Run(1f);
        Say("Bob", "!cart claim");
        Vector3 taken = CartAt;
        Run(2f);
        Assert.Contains("Cart taken from Alice", Out);
        // Taking the cart over stops it where it was, so its position does not change over the
        // next two seconds.
        Assert.Equal(taken, CartAt);
    }
}

public class ReplyFallbackTests : Play
{
    public ReplyFallbackTests(Loaded loaded) : base(loaded) { }

    [Fact]
    public void WithNoTruckScreenTaxmanRepliesGoToTheHostScreenAndHelpToChat()
    {
        // Without a truck screen, Taxman replies go to the host screen, and help in Echo mode
        // comes back as a single chat line.
        Object.Destroy(TruckScreenText.instance.gameObject);
        Cfg.ReplyChannel.Value = "Taxman";
        Say("Bob", "!cart u");
        Assert.Contains("[host screen] Nothing claimed", Out);
        Cfg.ReplyChannel.Value = "Echo";
        Say("Alice", "!cart help");
        Assert.Contains("[chat] Alice: Help: claim, unclaim, follow, truck, extraction, open, stop", Out);
    }
}

public class CartShapeTests : Play
{
    public CartShapeTests(Loaded loaded) : base(loaded) { }

    [Fact]
    public void MeasureTakesTheCollidersAndTheScaleOrFallsBack()
    {
        // Size comes from the colliders and doubles with a scale of 2; a bare rigidbody with no
        // colliders gets 0.60 by 0.90 by 1.00 and a warning.
        Assert.Equal("halfWidth=0.60 halfLength=1.00 height=1.00 bottomY=0.00", CartShape.Measure(Cart.GetComponent<Rigidbody>()).ToString());
        Cart.transform.localScale = new Vector3(2f, 2f, 2f);
        Assert.Equal("halfWidth=1.20 halfLength=2.00 height=2.00 bottomY=0.00", CartShape.Measure(Cart.GetComponent<Rigidbody>()).ToString());
        Assert.Equal("halfWidth=0.60 halfLength=0.90 height=1.00 bottomY=0.00", CartShape.Measure(Host.New<Rigidbody>("Bare", Vector3.zero)).ToString());
        Assert.Contains("Cart has no measurable colliders, using fallback size.", Out);
    }
}
