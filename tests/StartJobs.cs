/*
 * Runs the host through HostRun with scripted input and checks its printed log for startup,
 * patching and shutdown markers. A client run expects 25 verified patches, while a dedicated
 * server expects 3 and no crafting compat line.
 */
using System.Linq;
using HarmonyLib;
using Xunit;

public class StartJobs
{
    [Fact]
    public void J1_ClientStartPatchesAndVerifiesEverything()
    {
        // The config binds the status dump to F9, so pressing F9 and then F10 must print exactly
        // one status line.
        string output = HostRun.RunIn("[Diagnostics]\nDumpStatus = F9\n", "press F9\npress F10");
        Assert.Contains("runtime=client", output);
        Assert.Contains("[compat.craft] itemFlag=True", output);
        Assert.Contains("[patch.ok] EnvMan.SetEnv", output);
        Assert.Contains("[patches.verified] 25", output);
        Assert.Contains("[startup.ok] Waterproofing Brush 1.0.25", output);
        Assert.Equal(1, HostRun.Count(output, "[status] version=1.0.25"));
    }

    [Fact]
    public void J2_DedicatedServerPatchesOnlyRegistration()
    {
        string output = HostRun.Run("frames 40", "--server");
        Assert.Contains("runtime=dedicated server", output);
        Assert.Contains("[patches.verified] 3", output);
        Assert.Contains("[startup.ok]", output);
        Assert.DoesNotContain("[compat.craft]", output);
        Assert.Contains("network=True", output);
    }

    [Fact]
    public void J18_QuitRemovesEveryPatch()
    {
        HostRun.Run("frames 2");
        Assert.NotEmpty(Harmony.GetAllPatchedMethods());
        // After quit, methods may still be listed as patched, but each must have no patch owners
        // left.
        Assert.All(Harmony.GetAllPatchedMethods(), method => Assert.Empty(Harmony.GetPatchInfo(method).Owners));
        Assert.Null(WaterproofBrushPlugin.Instance);
        Assert.Null(WaterproofBrushPlugin.BrushPrefab);
    }
}
