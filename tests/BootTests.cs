/*
 * Checks that help puts every menu line on the truck screen with a chat pointer, that the session
 * log records startup, and that disabling the plug-in turns commands back into chat.
 */
using PrivoNex;
using PrivoNex.Cart;
using Xunit;

public class BootTests : Play
{
    public BootTests(Loaded loaded) : base(loaded) { }

    [Fact]
    public void HelpPostsTheMenuOnTheTruckScreenAndTheSessionLogHasStarted()
    {
        Say("Bob", "!cart help");
        foreach (string line in CartCommands.CommandLines()) Assert.Contains(line, Screen);
        Assert.Contains("[chat] Bob: On the truck screen", Out);
        Assert.Contains("\tsession\tPrivoNex 1.3.3 started", SessionLog());

        Cfg.Enabled.Value = false;
        // Clearing drops the first help output, so the final check sees only the echoed line.
        Clear();
        Say("Bob", "!cart help");
        Assert.Equal("[chat] Bob: !cart help", Out.Trim());
    }
}
