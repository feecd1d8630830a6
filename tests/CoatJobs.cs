/*
 * Checks coating end to end: the brush's hand behaviour, which pieces it accepts, resin cost, rain
 * wear, and how coatings are saved and sent. Each test runs a host script and reads log lines,
 * centre messages and the per-piece status lines. The "frames 20" between presses gives each coat
 * time before the next aim, and some tests start the host with a piece already coated or as a
 * server. Brush leaves a crafted brush equipped.
 */
using Xunit;

public class CoatJobs
{
    const string Brush = CraftJobs.Craft + "equip WaterproofingBrush\n";

    [Fact]
    public void J7_BrushInHandShowsItsPanelAndMakesNoAttack()
    {
        // The first screen, after Mouse0 with the brush, shows the build panel and no attack.
        // Hammer's swing then raises the count so the last screen reads attacks=1.
        string output = HostRun.Run(Brush + "aim far_wall\npress Mouse0\nstatus\nequip Hammer\npress Mouse0\nstatus");
        string hud = HostRun.Line(output.Split("== status")[1], "hud");
        Assert.Equal("hud build=True selection=\"Waterproof\" icon=WaterproofBrushIcon requirements shown=0 description=\"Aim at wood\\nF6: camera · both sticks: toggle\"", hud);
        Assert.Contains("attacks=0", HostRun.Line(output.Split("== status")[1], "player"));
        Assert.Contains("attacks=1", HostRun.Line(output, "player"));
    }

    [Fact]
    public void J8_CoatingMarksTintsAndSoundsWoodOnly()
    {
        // The wall is coated once; the immediate second press yields the "already waterproof"
        // message exactly once. Stone gets the 5-metre wood message and the warded wall the ward
        // message. The hardwood beam is coated like plain wood.
        string output = HostRun.Run(Brush + "aim wood_wall\npress Mouse0\npress Mouse0\nframes 20\npress Mouse0\nstatus\n"
            + "aim stone_wall\nframes 20\npress Mouse0\naim warded_wall\nframes 20\npress Mouse0\naim hardwood_beam\nframes 20\npress Mouse0\nstatus");
        Assert.Contains("[coat.ok] piece=wood_wall; zdo=1:2; useResin=False", output);
        Assert.Equal(1, HostRun.Count(output, "[coat.ok] piece=wood_wall"));
        string first = output.Split("== status")[1];
        Assert.Equal(1, HostRun.Count(first, "message Center: This piece is already waterproof."));
        Assert.Contains("Wood wall\\n<color=#66FF99><b>Waterproofed</b></color>", HostRun.Line(first, "hover"));
        Assert.Contains("sound WaterproofBrush_ResinRub volume=0.75 mixer=SFX", first);
        Assert.Contains("message Center: Aim at a wooden building piece within 5 metres.", output);
        Assert.Contains("message Center: A ward prevents you from coating this piece.", output);
        Assert.Contains("[coat.ok] piece=hardwood_beam", output);
        Assert.Contains("coated=True health=100.0% tint=RGBA(0.946, 0.896, 0.834, 1.000)", HostRun.Line(output, "piece wood_wall"));
        Assert.Contains("coated=False", HostRun.Line(output, "piece stone_wall"));
        Assert.Contains("coated=False", HostRun.Line(output, "piece warded_wall"));
    }

    [Fact]
    public void J9_ResinIsSpentOnceAndRequired()
    {
        // With UseResin on, the hover shows the 1 Resin cost. The first coat spends the one Resin
        // carried, so the second is refused and the beam stays uncoated.
        string output = HostRun.RunIn("[General]\nUseResin = true\n", Brush + "aim wood_wall\nframes 2\nstatus\npress Mouse0\nframes 20\naim hardwood_beam\npress Mouse0\nstatus");
        Assert.Contains("Waterproof (1 Resin)", HostRun.Line(output.Split("== status")[1], "hover"));
        Assert.Contains("[coat.ok] piece=wood_wall; zdo=1:2; useResin=True", output);
        Assert.DoesNotContain("Resin", HostRun.Line(output, "inventory"));
        Assert.Contains("message Center: You need 1 Resin in your inventory or an accessible Easy Craft chest.", output);
        Assert.Contains("coated=False", HostRun.Line(output, "piece hardwood_beam"));
    }

    [Fact]
    public void J11_RainWearsUncoatedWoodOnlyThroughTheWearGate()
    {
        // The host starts with wood_wall already coated, and the saved coating is upgraded at
        // load. After 600 rain frames it is still at 100% with noRoofWear=True, while the uncoated
        // beam drops to 90%.
        string output = HostRun.Run("weather Rain\nframes 600\nstatus", "--coated", "wood_wall");
        Assert.Contains("upgraded saved coatings=1", output);
        Assert.Contains("coated=True health=100.0% tint=RGBA(0.946, 0.896, 0.834, 1.000) noRoofWear=True zdo=1:2", HostRun.Line(output, "piece wood_wall"));
        Assert.Contains("coated=False health=90.0%", HostRun.Line(output, "piece hardwood_beam"));
    }

    [Fact]
    public void J12_PlayerHostedCoatRecreatesThePieceWithNativeProtection()
    {
        // When the player hosts, coating replaces the piece's ZDO 1:2 with a new one, 1:9, with
        // noRoofWear=False.
        string output = HostRun.Run(Brush + "aim wood_wall\npress Mouse0\naim stone_wall\nframes 30\nstatus");
        Assert.Contains("[serverweather.protected] 1:2 -> 1:9; vanilla rain protection enabled", output);
        Assert.Equal("piece wood_wall coated=True health=100.0% tint=RGBA(0.946, 0.896, 0.834, 1.000) noRoofWear=False zdo=1:9", HostRun.Line(output, "piece wood_wall"));
    }

    [Fact]
    public void J13_DedicatedServerUpgradesSavedCoatingsInPlaceAndRecreatesReceivedOnes()
    {
        ZDO saved = null;
        // On a dedicated server the saved wall keeps its ZDO 1:2, and the probe reads its stored
        // fields after the upgrade. A coat received for the beam instead moves it from 1:3 to 1:9.
        // No tint is shown on the server.
        string output = HostRun.Probe(null, "frames 2\nremote-coat hardwood_beam\nframes 2\nprobe\nstatus", new System.Action[] { () =>
            saved = ZDOMan.instance.GetZDO(new ZDOID(1, 2)) }, "--server", "--coated", "wood_wall");
        Assert.Contains("[serverweather.world] Ready for vanilla clients; upgraded saved coatings=1", output);
        Assert.True(saved.GetBool("HasFields", false) && saved.GetBool("HasFieldsWearNTear", false));
        Assert.False(saved.GetBool("WearNTear.m_noRoofWear", true));
        Assert.Contains("[serverweather.protected] 1:3 -> 1:9", output);
        Assert.Contains("coated=True health=100.0% tint=none noRoofWear=True zdo=1:2", HostRun.Line(output, "piece wood_wall"));
        Assert.Contains("coated=True health=100.0% tint=none noRoofWear=False zdo=1:9", HostRun.Line(output, "piece hardwood_beam"));
    }

    [Fact]
    public void J14_HolsteredBrushStandsBladeFirst()
    {
        // Holstered, the brush gets a 180° turn on Z; the hammer gets none.
        string output = HostRun.Run(Brush + "press R\nstatus\nequip Hammer\npress R\nstatus");
        Assert.Contains("back=back_WaterproofingBrush rot=(0.00, 0.00, 180.00)", output);
        Assert.Contains("back=back_Hammer rot=(0.00, 0.00, 0.00)", output);
    }
}
