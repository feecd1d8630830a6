/*
 * Unit tests for the camera's helpers, driven directly with no scripted session except in the
 * lease test. CameraMath covers clamping, sphere bounds, view-relative movement and ray length.
 * ButtonChordToggle, CameraToggleInput and ClearViewInput are stepped one frame at a time, and
 * each returned bool is turned into a T/F string to compare. StickInput.Bind is checked against
 * several method shapes. The reset-key migration is called by reflection. The clear-view lease is
 * a dictionary kept in AppDomain data that the plug-in shares with any other owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BrushCameraCompatibility;
using UnityEngine;
using ValheimBuildCamera;
using WaterproofCameraLogic;
using Xunit;

public class CameraRules
{
    [Theory]
    [InlineData(float.NaN, 7f)]
    [InlineData(float.PositiveInfinity, 7f)]
    [InlineData(float.NegativeInfinity, 7f)]
    [InlineData(99f, 10f)]
    [InlineData(-3f, 1f)]
    [InlineData(4f, 4f)]
    public void ClampFallsBackOnNonFiniteValues(float value, float expected)
    {
        // The arguments are value, fallback, min and max. NaN or either infinity returns the
        // fallback 7; 99 clamps to 10, -3 to 1, and 4 passes through.
        Assert.Equal(expected, CameraMath.Clamp(value, 7f, 1f, 10f));
    }

    [Theory]
    [InlineData(30f, 40f, 0f, 6f, 8f, 0f)]
    [InlineData(3f, 4f, 0f, 3f, 4f, 0f)]
    public void CameraStaysInsideItsSphere(float x, float y, float z, float ex, float ey, float ez)
    {
        // (30, 40, 0) has length 50 and is scaled to radius 10, giving (6, 8, 0). (3, 4, 0) has
        // length 5, so it is left as it is.
        CameraMath.ClampToSphere(ref x, ref y, ref z, 10f);
        Assert.Equal(new[] { ex, ey, ez }, new[] { x, y, z }, (a, b) => Math.Abs(a - b) < 1e-4f);
    }

    [Theory]
    [InlineData(90f, 0f, 0f, 0f, 1f, 1f, 0f, 0f)]
    [InlineData(0f, 90f, 0f, 0f, 1f, 0f, -1f, 0f)]
    [InlineData(0f, 45f, 1f, 0.5f, 0f, 1f, 0.5f, 0f)]
    public void MovementFollowsTheView(float yaw, float pitch, float strafe, float vertical, float forward, float ex, float ey, float ez)
    {
        // Yaw 90 turns forward into +X, and pitch 90 turns forward into -Y. With pitch 45, strafe
        // 1 and vertical 0.5 come out as (1, 0.5, 0), so pitch bends only the forward input.
        MovementVector m = CameraMath.ViewRelativeMovement(yaw, pitch, strafe, vertical, forward);
        Assert.Equal(new[] { ex, ey, ez }, new[] { m.X, m.Y, m.Z }, (a, b) => Math.Abs(a - b) < 1e-4f);
    }

    [Theory]
    [InlineData(0f, 5f, 0f, 50f)]
    [InlineData(40f, 50f, 2f, 93f)]
    [InlineData(40f, 50f, -10f, 91f)]
    public void RayReachesCameraPlusReach(float eye, float reach, float extra, float expected)
    {
        // The expected values are only as the cases give them. Eye 0 with reach 5 still yields 50,
        // 40 + 50 + 2 yields 93, and an extra of -10 yields 91.
        Assert.Equal(expected, CameraMath.BuildRayDistance(eye, reach, extra));
    }

    /// <summary>States per 0.1 s step: L, R, B(oth) or - (none); expected T(oggle) or F.</summary>
    [Theory]
    [InlineData("LBB", "FTF")]
    [InlineData("LLLLBBB", "FFFFFFT")]
    [InlineData("LLLLBRBBB", "FFFFFFFFT")]
    [InlineData("B-B", "TFT")]
    public void StickChordFiresOncePerHold(string states, string expected)
    {
        var chord = new ButtonChordToggle();
        // Each character is one 0.1 s step. "LBB" fires once when both press and not again while
        // held. If one button was held alone for 0.4 s first, both must then stay held for more
        // steps, and an R in between restarts that wait. A step with neither held re-arms the
        // chord.
        string fired = string.Concat(states.Select(s => chord.Step(s == 'L' || s == 'B', s == 'R' || s == 'B', 0.1f) ? 'T' : 'F'));
        Assert.Equal(expected, fired);
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public void KeyboardToggleIsConfirmedOnTheNextFrame(bool allowedNextFrame, bool toggles)
    {
        var input = new CameraToggleInput();
        // A key press on frame 5 never toggles that frame, even when frame 5 is stepped again. The
        // result comes on frame 6, decided by the permission passed in the second argument then.
        // Frame 7 does not repeat it.
        Assert.False(input.Step(5, true, true, false, false, true, 0.016f));
        Assert.False(input.Step(5, false, true, false, false, true, 0.016f));
        Assert.Equal(toggles, input.Step(6, false, allowedNextFrame, false, false, true, 0.016f));
        Assert.False(input.Step(7, false, true, false, false, true, 0.016f));
    }

    [Fact]
    public void ControllerToggleNeedsPermissionAndAReleaseAfterReset()
    {
        var input = new CameraToggleInput();
        // With the sixth argument false the held chord is ignored; with it true the chord toggles
        // on the first frame. After Reset(true), a chord still held does nothing. It must be
        // released on frames 3 and 4 before it fires again on frame 5.
        Assert.False(input.Step(1, false, true, true, true, false, 0.016f));
        input = new CameraToggleInput();
        Assert.True(input.Step(1, false, true, true, true, true, 0.016f));

        input.Reset(true);
        Assert.False(input.Step(2, false, true, false, true, true, 0.016f));
        Assert.False(input.Step(3, true, true, false, false, true, 0.016f));
        Assert.False(input.Step(4, false, true, false, false, true, 0.016f));
        Assert.True(input.Step(5, false, true, true, true, true, 0.016f));
    }

    /// <summary>u: chord up, d: chord down, x: not allowed, k: key press.</summary>
    [Theory]
    [InlineData("uddud", "FTFFT")]
    [InlineData("uxd", "FFF")]
    [InlineData("dd", "FF")]
    [InlineData("k", "T")]
    public void ClearViewChordArmsAfterAnUpFrame(string frames, string expected)
    {
        var input = new ClearViewInput();
        // Arguments are allowed, key and chord down. "uddud" fires on a down frame that follows an
        // up frame, but not on a held down. An x frame between them disarms it, "dd" never arms at
        // all, and a key press fires at once.
        Assert.Equal(expected, string.Concat(frames.Select(f => input.Step(f != 'x', f == 'k', f == 'd') ? 'T' : 'F')));
    }

    /// <summary>
    /// Exact expects the parameterless overload to win over the bool one, giving 0.25 and not 9.
    /// </summary>
    static class Exact { static float Axis() => 0.25f; static float Axis(bool raw) => 9f; }
    /// <summary>
    /// FlagTrue is called with its default true, giving 1, while FlagPlain expects false passed,
    /// giving -1.
    /// </summary>
    static class FlagTrue { static float Axis(bool raw = true) => raw ? 1f : -1f; }
    static class FlagPlain { static float Axis(bool raw) => raw ? 1f : -1f; }
    /// <summary>
    /// Optional is called with its defaults, giving 2 + "xyz".Length = 5.
    /// </summary>
    static class Optional { static float Axis(int a = 2, string b = "xyz") => a + b.Length; }
    /// <summary>
    /// Unsupported has no usable shape, so the bound delegate returns 0 and exactly one warning is
    /// reported.
    /// </summary>
    static class Unsupported { static float Axis(int a) => a; static int Axis() => 4; }

    [Theory]
    [InlineData(typeof(Exact), 0.25f)]
    [InlineData(typeof(FlagTrue), 1f)]
    [InlineData(typeof(FlagPlain), -1f)]
    [InlineData(typeof(Optional), 5f)]
    [InlineData(typeof(Unsupported), 0f)]
    public void StickAxisBindsToTheShapeItFinds(Type type, float expected)
    {
        var warnings = new List<string>();
        Assert.Equal(expected, StickInput.Bind(type, "Axis", warnings.Add)());
        Assert.Equal(type == typeof(Unsupported) ? 1 : 0, warnings.Count);
    }

    [Theory]
    [InlineData(KeyCode.F11, false, KeyCode.F7)]
    [InlineData(KeyCode.F11, true, KeyCode.F11)]
    [InlineData(KeyCode.F8, false, KeyCode.F8)]
    public void ResetKeyMovesOffPlainF11(KeyCode key, bool control, KeyCode expected)
    {
        var shortcut = control ? new KeyboardShortcut(key, KeyCode.LeftControl) : new KeyboardShortcut(key);
        // The plug-in's MigrateReset turns plain F11 into F7, keeps Ctrl+F11 with its modifier,
        // and leaves F8 alone.
        ConfigEntry<KeyboardShortcut> entry = new ConfigFile("nonexistent.cfg").Bind("s", "k", shortcut, "d");
        // The build camera stand-in has a ClearBuildingView of its own; take the plug-in's copy.
        typeof(WaterproofBrushPlugin).Assembly.GetType("ValheimBuildCamera.ClearBuildingView").GetMethod("MigrateReset").Invoke(null, new object[] { entry });
        Assert.Equal(expected, entry.Value.MainKey);
        Assert.Equal(control, entry.Value.Modifiers.Any());
    }

    [Fact]
    public void ClearViewLeaseHasOneOwner()
    {
        // The lease dictionary holds "owner" and a "release" action. The first probe installs
        // another owner with a counting release. Pressing F11 must call that release exactly once
        // and take ownership. The second probe hands ownership back, and the next status shows
        // Rain, so the plug-in leaves clear view once it no longer owns the lease.
        const string Key = "Jalrovo.CameraClearView.Lease.v1";
        if (!(AppDomain.CurrentDomain.GetData(Key) is Dictionary<string, object>)) AppDomain.CurrentDomain.SetData(Key, new Dictionary<string, object>());
        var lease = (Dictionary<string, object>)AppDomain.CurrentDomain.GetData(Key);
        object other = new object();
        int released = 0;
        bool tookOver = false;
        try
        {
            string output = HostRun.Probe(null,
                "inventory open\ncraft WaterproofingBrush\ninventory close\nequip WaterproofingBrush\nweather Rain\npress F6\nframes 2\nprobe\npress F11\nframes 2\nstatus\nprobe\nframes 2\nstatus",
                new Action[] { () => { lease["owner"] = other; lease["release"] = new Action(() => released++); },
                    () => { tookOver = lease.TryGetValue("owner", out object o) && o != other; lease["owner"] = other; } });
            string[] screens = output.Split("== status").Skip(1).ToArray();
            Assert.Equal(1, released);
            Assert.True(tookOver);
            Assert.Contains("environment applied=Clear", screens[0]);
            Assert.Contains("environment applied=Rain", screens[1]);
        }
        finally
        {
            // The entries are removed only while this test's object still owns them, so no stale
            // owner is left for later tests.
            if (lease.TryGetValue("owner", out object o) && o == other) { lease.Remove("owner"); lease.Remove("release"); }
        }
    }
}
