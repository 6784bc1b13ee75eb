// Route planning and driving in the stand-in world.
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class DrivingTests : Play
{
    public DrivingTests(Loaded loaded) : base(loaded) { }

    [Fact]
    public void AnOpenFloorRouteIsPlannedCompleteOnTheComfortableMesh()
    {
        int logged = SessionLog().Length;
        Say("Alice", "!cart claim");
        Say("Alice", "!cart truck");
        Run(1f);
        Assert.Contains("Base path on comfortable mesh: 2 corners\n", SessionLog().Substring(logged).Replace("\r", ""));
        Assert.DoesNotContain("not fully reachable", Out);
    }

    [Fact]
    public void WhileFollowingANewRouteReplacesTheOneInHandWhenTheOwnerWalksOn()
    {
        Host.Walk("Alice", 0f, 20f);
        Say("Alice", "!cart claim");
        Say("Alice", "!cart follow");
        Run(1f);
        int logged = SessionLog().Length;
        Host.Walk("Alice", 5f, 20f);
        Run(2.5f);
        string log = SessionLog().Substring(logged);
        Assert.DoesNotContain("keeping the current one", log);
        Assert.Matches(new Regex("\tplan\tcart=Cart ok .*goal=\\(5\\.0,0\\.0,20\\.0\\)"), log);
    }

    [Fact]
    public void TheCartIsSlipperyWhileDrivingAndNormalOnceStopped()
    {
        PhysGrabCart cart = Cart;
        Say("Alice", "!cart claim");
        Say("Alice", "!cart truck");
        Run(0.5f);
        Assert.Same(cart.physMaterialSlippery, cart.capsuleColliders[0].material);
        Say("Alice", "!cart stop");
        Assert.Same(cart.physMaterialNormal, cart.capsuleColliders[0].material);
        Assert.Same(cart.physMaterialNormal, cart.cartInside[0].material);
    }
}
