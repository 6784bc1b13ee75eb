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
        // The session log file lasts for the whole run, so only text written after this offset is
        // read.
        int logged = SessionLog().Length;
        ToTheTruck("Alice");
        Run(1f);
        // Carriage returns are removed so the newline-ended match holds under either line ending;
        // open floor should give a route of just two corners.
        Assert.Contains("Base path on comfortable mesh: 2 corners\n", SessionLog().Substring(logged).Replace("\r", ""));
        Assert.DoesNotContain("not fully reachable", Out);
    }

    [Fact]
    public void WhileFollowingANewRouteReplacesTheOneInHandWhenTheOwnerWalksOn()
    {
        // Alice stands at (0,0,20) when follow starts, so the first route aims there; her later
        // move to (5,0,20) must replace it rather than be ignored.
        Host.Walk("Alice", 0f, 20f);
        Say("Alice", "!cart claim");
        Say("Alice", "!cart follow");
        Run(1f);
        int logged = SessionLog().Length;
        Host.Walk("Alice", 5f, 20f);
        Run(2.5f);
        string log = SessionLog().Substring(logged);
        Assert.DoesNotContain("keeping the current one", log);
        // The dots and parentheses are escaped so the pattern matches the new goal as logged, one
        // decimal for each axis.
        Assert.Matches(new Regex("\tplan\tcart=Cart ok .*goal=\\(5\\.0,0\\.0,20\\.0\\)"), log);
    }

    [Fact]
    public void TheCartIsSlipperyWhileDrivingAndNormalOnceStopped()
    {
        // The cart is held in a local so the same object is checked before and after the drive.
        PhysGrabCart cart = Cart;
        ToTheTruck("Alice");
        Run(0.5f);
        // Half a second into the drive the first capsule must use the slippery material; after
        // stop, both the capsule and the inside collider must be back on the normal one.
        Assert.Same(cart.physMaterialSlippery, cart.capsuleColliders[0].material);
        Say("Alice", "!cart stop");
        Assert.Same(cart.physMaterialNormal, cart.capsuleColliders[0].material);
        Assert.Same(cart.physMaterialNormal, cart.cartInside[0].material);
    }
}

public class ObstacleTests : Play
{
    public ObstacleTests(Loaded loaded) : base(loaded) { }

    [Fact]
    public void ABoxAcrossTheRouteIsRefusedAtPlanningAndTheThirdRefusalStopsTheCart()
    {
        // The 60-wide wall at z=-15 crosses every route, so each plan is rejected by name, and the
        // third rejection stops the cart on the near side.
        Host.Box("Wall", new Vector3(0f, 1f, -15f), new Vector3(60f, 2f, 0.5f), "Default");
        ToTheTruck("Alice");
        Run(3f);
        Assert.Equal(3, Regex.Matches(Out, "Route rejected: segment .* hits 'Wall'").Count);
        Assert.Contains("cart no way through for me, stopped", Out);
        Assert.True(CartAt.z > -15f, CartAt.ToString());
    }

    [Fact]
    public void TheFloorEndingBeforeTheGoalStopsTheCartAtTheEdge()
    {
        // The new floor is centred at z=36 and 100 deep, so its near edge is at z=-14; the cart
        // must halt between -14 and -12, before the drop.
        Object.Destroy(GameObject.Find("Floor"));
        Host.Box("Short Floor", new Vector3(0f, -0.5f, 36f), new Vector3(100f, 1f, 100f), "Default");
        ToTheTruck("Alice");
        Run(8f);
        Assert.Contains("cart only route has a drop, stopped", Out);
        Assert.InRange(CartAt.z, -14f, -12f);
    }

    [Fact]
    public void ADoorOnTheRouteIsSmashed()
    {
        // The door box is put on the hinge layer and given a PhysGrabHinge, which makes it a door
        // to smash rather than a wall to route around.
        Host.Box("Door", new Vector3(0f, 1f, -15f), new Vector3(1.5f, 2f, 0.2f), "PhysGrabObjectHinge").gameObject.AddComponent<PhysGrabHinge>();
        ToTheTruck("Alice");
        Run(8f);
        Assert.Contains("[door] Door smashed", Out);
        Assert.Contains("cart arrived", Out);
    }

    [Fact]
    public void APlayerOnTheRouteMakesTheCartYieldUntilTheyStepAside()
    {
        // Bob stands on the route at z=-16, so the cart must wait short of z=-14 until he moves 8
        // units to the side.
        Host.Walk("Bob", 0f, -16f);
        ToTheTruck("Alice");
        Run(4f);
        Assert.Contains("yielding: player 'Bob'", Out);
        Assert.True(CartAt.z > -14f, CartAt.ToString());
        Host.Walk("Bob", 8f, -16f);
        Run(6f);
        Assert.Contains("cart arrived", Out);
    }

    [Fact]
    public void TheSessionLogGetsTheCartsCommandAndStateLines()
    {
        int logged = SessionLog().Length;
        ToTheTruck("Alice");
        // A tenth of a second is enough for the command line and the first state change to reach
        // the log.
        Run(0.1f);
        string log = SessionLog().Substring(logged);
        Assert.Contains("\tcommand\tcart=Cart Truck by Alice", log);
        Assert.Contains("\tstate\tcart=Cart Idle->WaitMesh", log);
    }
}
