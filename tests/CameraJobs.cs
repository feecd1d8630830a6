/*
 * Runs the brush's free-flying camera end to end on the host and checks what it prints. Each test
 * feeds a command script to HostRun and cuts the output into status screens with Screens.
 * HostRun.Line then picks one line from a given screen, or from the last screen when given the
 * whole output. The Camera script leaves the brush crafted and equipped with the camera already
 * switched on. From there the tests cover flying and resetting, each stop reason, the gamepad
 * chord, refusal without the brush, and the clear-view toggle that works only inside the camera.
 */
using Xunit;

public class CameraJobs
{
    /// <summary>
    /// The 15 frames after F6 matter: every test built on this script expects the camera to be on
    /// before its first command.
    /// </summary>
    const string Camera = CraftJobs.Craft + "equip WaterproofingBrush\npress F6\nframes 15\n";

    /// <summary>
    /// Splitting on the marker leaves the text before the first status at index 0, so s[1] is the
    /// first screen.
    /// </summary>
    static string[] Screens(string output) => output.Split("== status");

    [Fact]
    public void J15_CameraFliesLooksZoomsAndResets()
    {
        string output = HostRun.Run(Camera + "status\nhold W 30\nmouse 10 -5\npress PageUp\nstatus\npress F7\nstatus\npress Escape\nstatus");
        string[] s = Screens(output);
        Assert.Contains("[waterproof.camera] ON; radius=50; waterproof reach=50", output);
        // This entry pose, 10.19 up and 2.71 back at 50° pitch with fov 45, is what F7 must return
        // to on s[3].
        Assert.Equal("camera pos=(0.00, 10.19, -2.71) rot=(50.00, 0.00, 0.00) fov=45 near=0.1", HostRun.Line(s[1], "camera pos"));
        Assert.Contains("player pos=(0.00, 0.00, 0.00) equipped=WaterproofingBrush back=none body=hidden", HostRun.Line(s[2], "player"));
        // Worked numbers: mouse 10 -5 turns yaw from 0 to 10 and pitch from 50 to 55, so the
        // vertical delta is applied with its sign flipped. PageUp narrows fov from 45 to 44.58.
        // Meanwhile the player stays at the origin with the body hidden.
        Assert.Contains("rot=(55.00, 10.00, 0.00) fov=44.58", HostRun.Line(s[2], "camera pos"));
        Assert.DoesNotContain("(0.00, 10.19, -2.71)", HostRun.Line(s[2], "camera pos"));
        Assert.Equal(HostRun.Line(s[1], "camera pos"), HostRun.Line(s[3], "camera pos"));
        Assert.Contains("[waterproof.camera] OFF: Escape", output);
        // After Escape the camera sits 1.60 up and 2 back from the player at fov 65 and near 0.3,
        // and the body shows again.
        Assert.Equal("camera pos=(0.00, 1.60, -2.00) rot=(0.00, 0.00, 0.00) fov=65 near=0.3", HostRun.Line(s[4], "camera pos"));
        Assert.Contains("body=visible", HostRun.Line(s[4], "player"));
    }

    [Fact]
    public void J15_CameraReachesFarWoodOnlyWhileOn()
    {
        // The first Mouse0, before F6, fails with the 5-metre message. Only after the camera is
        // on, with mouse 0 29 to look down, does the same far_wall get coated.
        string output = HostRun.Run(CraftJobs.Craft + "equip WaterproofingBrush\naim far_wall\npress Mouse0\nframes 20\npress F6\nframes 15\nmouse 0 29\nstatus\npress Mouse0\nstatus");
        Assert.Contains("message Center: Aim at a wooden building piece within 5 metres.", output);
        Assert.Contains("· 50m reach", HostRun.Line(Screens(output)[1], "hud"));
        Assert.Contains("[coat.ok] piece=far_wall", output);
        Assert.Contains("coated=True", HostRun.Line(output, "piece far_wall"));
    }

    [Theory]
    [InlineData("damage 5", "Player damaged")]
    [InlineData("equip Hammer", "Brush unequipped or player/camera changed")]
    [InlineData("focus off", "Focus lost")]
    [InlineData("press F6", "Toggled off")]
    public void J15_CameraStopsAndRestores(string command, string reason)
    {
        // Every listed command ends the camera with its own reason text and puts back fov 65 and
        // near 0.3.
        string output = HostRun.Run(Camera + command + "\nstatus");
        Assert.Contains("[waterproof.camera] OFF: " + reason, output);
        Assert.Contains("fov=65 near=0.3", HostRun.Line(output, "camera pos"));
    }

    [Fact]
    public void J15_GamepadChordTogglesAndSticksFly()
    {
        // Holding both stick buttons for 2 frames turns the camera on. The stick input then moves
        // it off the entry pose, and a second chord hold turns it off.
        string output = HostRun.Run(CraftJobs.Craft + "equip WaterproofingBrush\npad on\nhold JoyLStick+JoyRStick 2\nframes 15\nstick 0 1 0.5 0\nframes 10\nstick 0 0 0 0\nstatus\nhold JoyLStick+JoyRStick 2\nstatus");
        Assert.Contains("[waterproof.camera] ON", output);
        Assert.DoesNotContain("(0.00, 10.19, -2.71) rot=(50.00, 0.00, 0.00)", HostRun.Line(Screens(output)[1], "camera pos"));
        Assert.Contains("[waterproof.camera] OFF: Toggled off", output);
    }

    [Fact]
    public void J15_F6WithoutTheBrushDoesNothing()
    {
        string output = HostRun.Run(CraftJobs.Craft + "equip Hammer\npress F6\nframes 15\nstatus");
        Assert.DoesNotContain("[waterproof.camera]", output);
        Assert.Contains("fov=65", HostRun.Line(output, "camera pos"));
    }

    [Fact]
    public void J17_ClearViewByKeyChordAndButtonOnlyInTheCamera()
    {
        // s[1]: F11 before the camera shows no button and changes nothing. s[2]: inside the
        // camera, clear view holds through a switch to Rain and 600 frames. Only Main Camera stops
        // drawing mist, and the uncoated wall still wears to 90%. s[3]: F11 restores Rain. s[4]:
        // the LStick+Y chord turns it on. s[5]: clicking the button at 960,93 turns it off. s[6]:
        // another click then Escape leaves Rain and no button.
        string output = HostRun.Run(CraftJobs.Craft + "equip WaterproofingBrush\nweather Mistlands\npress F11\nstatus\npress F6\nframes 15\npress F11\nweather Rain\nframes 600\nstatus\n"
            + "press F11\nstatus\npad on\nhold JoyLStick+JoyButtonY 2\nstatus\nclick 960 93\nstatus\nclick 960 93\npress Escape\nstatus");
        string[] s = Screens(output);
        Assert.DoesNotContain("button", s[1]);
        Assert.Contains("applied=Mistlands", HostRun.Line(s[1], "environment"));
        Assert.Contains("message TopLeft: Clear building view ON: sunny noon, mist hidden (only you).", s[2]);
        Assert.Equal("environment applied=Clear fog=0.000 sun=0.50 current=Rain", HostRun.Line(s[2], "environment"));
        Assert.Contains("camera Main Camera fov=45 drew mist=0", s[2]);
        Assert.Contains("camera SkyCamera fov=45 drew mist=3", s[2]);
        Assert.Contains("coated=False health=90.0%", HostRun.Line(s[2], "piece wood_wall"));
        Assert.Contains("button \"Clear building view: ON   [F11]", s[2]);
        Assert.Contains("message TopLeft: Clear building view OFF: normal weather and time restored.", s[3]);
        Assert.Contains("applied=Rain", HostRun.Line(s[3], "environment"));
        Assert.Contains("Clear building view ON", s[4]);
        Assert.Contains("Clear building view OFF", s[5]);
        Assert.Equal("environment applied=Rain fog=0.010 sun=0.30 current=Rain", HostRun.Line(s[6], "environment"));
        Assert.DoesNotContain("button", s[6]);
    }

    [Fact]
    public void J17_OldResetKeyMovesToF7AndTheChordIsSwallowed()
    {
        // A config with ResetViewKey = F11 must behave as F7, so F7 still resets the mouse-turned
        // view. The first probe holds LStick and Y raw. The second, one frame later, finds ZInput
        // reporting neither, so the chord is kept from the game and clear view stays off.
        string output = HostRun.Probe("[Camera controls]\nResetViewKey = F11\n", Camera + "status\nmouse 10 10\npress F7\nstatus\npad on\nprobe\nframes 1\nprobe",
            new System.Action[] { () => { UnityEngine.Input.Held.Add("JoyLStick"); UnityEngine.Input.Held.Add("JoyButtonY"); },
                () => { Assert.False(ZInput.GetButton("JoyButtonY")); Assert.False(ZInput.GetButton("JoyLStick")); UnityEngine.Input.Held.Clear(); } });
        Assert.Equal(HostRun.Line(Screens(output)[1], "camera pos"), HostRun.Line(Screens(output)[2], "camera pos"));
        Assert.DoesNotContain("Clear building view ON", output);
    }
}
