// One test a job, each through the plug-in as loaded, chat typed as a player types it.
using System.Linq;
using Photon.Pun;
using PrivoNex;
using PrivoNex.Cart;
using UnityEngine;
using Xunit;

public class JobTests : Play
{
    public JobTests(Loaded loaded) : base(loaded) { }

    [Fact]
    public void ClaimTakesTheNearestFullSizeCartAndRefusesAHeldOneUnlessOverridden()
    {
        // The small cart never gets a CartPilotController, so a claim can only land on the
        // full-size cart.
        Assert.Null(UnityEngine.Object.FindObjectsOfType<PhysGrabCart>().Single(c => c.isSmallCart).GetComponent<CartPilotController>());
        Say("Alice", "!cart claim");
        Assert.Contains("cart 'Cart' claimed by Alice", Out);
        Run(2f);
        Say("Bob", "!cart claim");
        Assert.Contains("[chat] Bob: Cart in use by Alice", Out);
        // Without override, Bob's claim leaves ownership with Alice.
        Assert.Equal(Host.Avatar("Alice"), CartClaims.OwnerOf(Cart.GetComponent<CartPilotController>()));

        Cfg.CartOverrideClaims.Value = true;
        Run(2f);
        Say("Bob", "!cart claim");
        Assert.Contains("[chat] Bob: Cart taken from Alice", Out);
        Assert.Equal(Host.Avatar("Bob"), CartClaims.OwnerOf(Cart.GetComponent<CartPilotController>()));

        // Bob's next claim goes to the new cart and releases the one he held, so the first cart is
        // left with no owner.
        Host.Cart("Second Cart", new Vector3(-2f, 0f, -16f), false);
        Run(2f);
        Say("Bob", "!cart claim");
        Assert.Contains("cart 'Second Cart' claimed by Bob", Out);
        Assert.Null(CartClaims.OwnerOf(Cart.GetComponent<CartPilotController>()));
    }

    [Fact]
    public void UnclaimReleasesAndStopsTheCart()
    {
        ToTheTruck("Bob");
        Run(1f);
        Say("Bob", "!cart u");
        // The position is taken at release and compared two seconds later to show that unclaiming
        // also stops the cart.
        Vector3 released = CartAt;
        Run(2f);
        Assert.Contains("Cart unclaimed", Out);
        Assert.Equal(released, CartAt);
        // Comparing with (0,0,-10) makes a cart that never left its spot fail the test.
        Assert.NotEqual(new Vector3(0f, 0f, -10f), released);
        // After the unclaim, r gives the same Nothing claimed reply as an unclaim with no claim
        // held.
        Say("Bob", "!cart r");
        Assert.Contains("[chat] Bob: Nothing claimed", Out);
    }

    [Fact]
    public void TruckDrivesToTheSpawnPointAndTellsTheOwner()
    {
        Say("Bob", "!cart claim");
        Run(2f);
        Say("Bob", "!cart truck");
        Run(8f);
        // Flat ignores height, so arrival means within 1 unit of the spawn point on the ground
        // plane.
        Assert.True(Flat(CartAt, TruckSafetySpawnPoint.instance.transform.position) < 1f, CartAt.ToString());
        Assert.Contains("[chat] Bob: cart arrived", Out);
    }

    [Theory]
    [InlineData("FurthestFromTruck", "Extraction B")]
    [InlineData("ClosestToCart", "Extraction A")]
    public void ExtractionPressesTheChosenButtonAndDrivesInside(string choice, string chosen)
    {
        Cfg.ExtractionChoice.Value = choice;
        Say("Alice", "!cart claim");
        Say("Alice", "!cart extraction");
        Run(30f);
        Assert.Equal(ExtractionPoint.State.Active, Point(chosen).currentState);
        Assert.Single(RoundDirector.instance.extractionPointList, p => p.GetComponent<ExtractionPoint>().currentState == ExtractionPoint.State.Active);
        Assert.True(Flat(CartAt, Point(chosen).transform.position) < 1f, CartAt.ToString());
    }

    [Fact]
    public void OpenPressesTheButtonAndStaysInFront()
    {
        Say("Alice", "!cart claim");
        Say("Alice", "!cart open");
        Run(30f);
        Assert.Equal(ExtractionPoint.State.Active, Point("Extraction B").currentState);
        float d = Flat(CartAt, Point("Extraction B").transform.position);
        // Open must stop 3 to 5 units from point B, in front of it, while extraction ends less
        // than 1 unit from the point.
        Assert.InRange(d, 3f, 5f);
    }

    [Fact]
    public void FollowParksByTheOwnerAndFollowsOnceTheyWalkPastTheWakeDistance()
    {
        Host.Walk("Alice", 10f, 0f);
        Say("Alice", "!cart claim");
        Say("Alice", "!cart follow");
        Run(10f);
        Assert.Contains("Cart here", Out);
        Vector3 parked = CartAt;
        // Alice waits at (10,0,0), so the cart must park within 3 units of her.
        Assert.True(Flat(parked, new Vector3(10f, 0f, 0f)) < 3f, parked.ToString());

        Clear();
        // An 8-unit walk from the parking spot leaves the cart still; the later 20-unit walk wakes
        // it and brings it within 3 units again.
        Host.Walk("Alice", 18f, 0f);
        Run(3f);
        Assert.Equal(parked, CartAt);
        Host.Walk("Alice", 10f, 20f);
        Run(10f);
        Assert.Contains("[chat] Alice: Cart following", Out);
        Assert.True(Flat(CartAt, new Vector3(10f, 0f, 20f)) < 3f, CartAt.ToString());
    }

    [Fact]
    public void StopHaltsTheCartAndKeepsTheClaim()
    {
        ToTheTruck("Bob");
        Run(1.5f);
        Say("Bob", "!cart stop");
        Vector3 stopped = CartAt;
        Run(2f);
        Assert.Contains("[chat] Bob: Cart stopped", Out);
        Assert.Equal(stopped, CartAt);
        // Unlike unclaim, stop keeps Bob as the owner.
        Assert.Equal(Host.Avatar("Bob"), CartClaims.OwnerOf(Cart.GetComponent<CartPilotController>()));
    }

    [Fact]
    public void OrdersAreRefusedWithoutAClaimForUnknownWordsAndWhenThePilotIsOff()
    {
        Say("Bob", "!cart truck");
        Assert.Contains("[chat] Bob: Claim a cart first", Out);
        Run(2f);
        Say("Bob", "!cart fly");
        // The refusal lists every known word in a fixed order, so the text must match exactly.
        Assert.Contains("unknown cart command 'fly'; known: help, claim, unclaim, follow, stop, truck, extraction, open", Out);
        // Turning CartEnabled off gives its own reply, while turning ChatCommands off leaves the
        // line as plain chat.
        Cfg.CartEnabled.Value = false;
        Run(2f);
        Say("Bob", "!cart claim");
        Assert.Contains("[chat] Bob: the cart pilot is switched off", Out);
    }

    [Theory]
    [InlineData("Echo", "[chat] Bob: Nothing claimed")]
    [InlineData("Voice", "[chat] Alice: Nothing claimed")]
    [InlineData("Taxman", "[truck] Nothing claimed")]
    [InlineData("EchoAndTaxman", "[chat] Bob: Nothing claimed|[truck] Nothing claimed")]
    [InlineData("HostUI", "[host screen] Nothing claimed")]
    [InlineData("Log", "")]
    public void RepliesGoThroughTheConfiguredChannel(string channel, string lines)
    {
        Cfg.ReplyChannel.Value = channel;
        Say("Bob", "!cart u");
        string[] expected = new[] { "[chat] Bob: !cart u", "[Info:PrivoNex AutoCart] [command] Nothing claimed" }
            .Concat(lines.Split('|').Where(l => l.Length > 0)).ToArray();
        // Lines are compared in order after removing carriage returns, blank lines and the
        // page-sent notice, so any extra or reordered reply fails.
        Assert.Equal(expected, Out.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0 && !l.Contains("truck screen page sent")));
    }

    [Fact]
    public void ASecondEchoInsideTheCooldownComesFromTheHost()
    {
        Say("Bob", "!cart u");
        // The repeat falls inside the echo cooldown, so its reply appears as Alice's chat instead
        // of Bob's.
        Say("Bob", "!cart u");
        Assert.Contains("[chat] Bob: Nothing claimed", Out);
        Assert.Contains("[chat] Alice: Nothing claimed", Out);
    }

    [Fact]
    public void AGunInADrivenCartDoesNotMisfire()
    {
        ItemGun inCart = Host.New<ItemGun>("Gun", Vector3.zero), outside = Host.New<ItemGun>("Other Gun", new Vector3(30f, 0f, 0f));
        // Parenting under Cart.inCart places the gun in the cart; only that gun is kept from
        // misfiring during the drive, and the one 30 units away still misfires.
        inCart.transform.SetParent(Cart.inCart, false);
        ToTheTruck("Alice");
        Run(1f);
        inCart.Misfire();
        Assert.DoesNotContain("[gun] misfire", Out);
        outside.Misfire();
        Assert.Contains("[gun] misfire", Out);

        Say("Alice", "!cart stop");
        // Two and a half seconds after stop, the gun in the cart misfires again.
        Run(2.5f);
        Clear();
        inCart.Misfire();
        Assert.Contains("[gun] misfire", Out);
    }

    [Fact]
    public void TheTaxmansPagesStayBlankForTheQuietSeconds()
    {
        // The page typed at level load must stay off the screen and out of the output for the
        // first 2 seconds, while a page typed 16 seconds in shows within 1 second.
        string page = TruckScreenText.instance.page;
        Run(2f);
        Assert.DoesNotContain(page, Screen);
        Assert.DoesNotContain("[truck] " + page, Out);

        Run(14f);
        TruckScreenText.instance.page = "Later page";
        TruckScreenText.instance.InitializeTextTyping();
        Run(1f);
        Assert.Contains("Later page", Screen);

        // With zero quiet seconds, a reload shows the original page at once.
        Cfg.TaxmanQuietSeconds.Value = 0f;
        Host.LoadLevel();
        Run(2f);
        Assert.Contains(page, Screen);
    }

    [Fact]
    public void TheSeriesBlockShowsOnTheTruckScreenAfterALevelLoad()
    {
        Run(4f);
        Assert.Contains("PRIVONEX MODS", Screen);
        Assert.Contains("PrivoNex AutoCart", Screen);
    }

    [Fact]
    public void AClientIgnoresCartLines()
    {
        PhotonNetwork.IsMasterClient = false;
        // The finally brings back master-client status so later tests in the shared collection run
        // as host again.
        try { Say("Bob", "!cart help"); }
        finally { PhotonNetwork.IsMasterClient = true; }
        Assert.Equal("[chat] Bob: !cart help", Out.Trim());
    }
}
