extern alias buildcamera;

using System;
using BepInEx.Bootstrap;
using EasyCraftAndBuildFromOwnChests;
using UnityEngine;
using WaterproofBrushLogic;
using Xunit;

/// <summary>J10, J16, J17 with the stand-ins of the other mods loaded on the host.</summary>
public class OtherModJobs
{
    /// <summary>
    /// These locations are handed to the host so it loads those assemblies along with the plug-in.
    /// </summary>
    static string Chests => typeof(EasyCraftPlugin).Assembly.Location;
    static string BuildCamera => typeof(buildcamera::ValheimBuildCamera.BuildCameraPlugin).Assembly.Location;
    const string Brush = CraftJobs.Craft + "equip WaterproofingBrush\n";

    [Fact]
    public void J10_CoatTakesResinFromAChestWhenNoneIsCarried()
    {
        // With no Resin carried, the chest ends with 4 of its 5 and the beam is coated, while the
        // player's inventory never shows Resin.
        string output = HostRun.RunIn("[General]\nUseResin = true\n",
            Brush + "aim wood_wall\npress Mouse0\nframes 20\naim hardwood_beam\npress Mouse0\nframes 5\nstatus", Chests);
        Assert.Contains("[resin.chests] Using", output);
        Assert.Contains("[easycraft] took Resin x1 from chest", output);
        Assert.EndsWith("holds Resin x4", HostRun.Line(output, "piece chest"));
        Assert.StartsWith("piece hardwood_beam coated=True", HostRun.Line(output, "piece hardwood_beam"));
        Assert.DoesNotContain("Resin", HostRun.Line(output, "inventory"));
    }

    [Fact]
    public void J16_BrushInHandStopsTheBuildCameraAndRefusesItsStart()
    {
        // F8 first starts their camera. Equipping the brush turns it off, and F8 with the brush in
        // hand does not start it again, so exactly one ON appears.
        string output = HostRun.Run("press F8\n" + Brush + "press F8\nframes 2", BuildCamera);
        Assert.Contains("[buildcamera] OFF: Waterproof Brush selected", output);
        Assert.Equal(1, HostRun.Count(output, "[buildcamera] ON"));
    }

    [Fact]
    public void J17_OurClearViewAndTheBuildCamerasStopEachOther()
    {
        // F8 and F9 start their camera and clear view. Turning our camera and clear view on must
        // log their clear view stopping after our camera's ON. The first screen is clear, and
        // after their F9 the final screen is back to Rain.
        string output = HostRun.Run("press F8\npress F9\n" + Brush + "weather Rain\npress F6\nframes 15\npress F11\nstatus\npress F9\nframes 2\nstatus", BuildCamera);
        int ours = output.IndexOf("[waterproof.camera] ON"), theirsStopped = output.IndexOf("[buildcamera.clearview] OFF: stopped");
        Assert.Contains("[buildcamera.clearview] ON", output);
        Assert.True(ours > 0 && theirsStopped > ours, "their clear view is stopped when ours turns on");
        Assert.Contains("environment applied=Clear fog=0.000 sun=0.50", output.Split("== status")[1]);
        Assert.StartsWith("environment applied=Rain fog=0.010", HostRun.Line(output, "environment"));
    }
}

/// <summary>ChestResinCompatibility on the chest-mod stand-in, in a world of a player and one chest with 5 Resin.</summary>
public class ChestResinPaths : IDisposable
{
    readonly Player _player;
    readonly Inventory _chest;
    readonly ChestResinCompatibility _chests;

    /// <summary>
    /// Protected keeps a written true only while Holds is set, so Holds = false acts as a write
    /// that does not stick.
    /// </summary>
    sealed class Coating : ICoating
    {
        bool _value;
        public bool Holds = true;
        public bool CanWrite => true;
        public bool Protected { get => _value; set => _value = value && Holds; }
    }

    public ChestResinPaths()
    {
        StandIn.Reset();
        Chainloader.PluginInfos.Clear();
        _player = new GameObject("Player").AddComponent<Player>();
        Container container = new GameObject("chest").AddComponent<Container>();
        container.transform.position = new Vector3(3f, 0f, 0f);
        _chest = container.m_inventory;
        _chest.AddItem(new ItemDrop.ItemData { m_stack = 5, m_shared = new ItemDrop.ItemData.SharedData { m_name = "Resin", m_maxStackSize = 50 } });
        new GameObject("Easy Craft").AddComponent<EasyCraftPlugin>();
        // Coat below relies on this instance built from these four types.
        _chests = new ChestResinCompatibility(typeof(EasyCraftPlugin), typeof(Player), typeof(Recipe), typeof(Inventory));
    }

    public void Dispose()
    {
        StandIn.Reset();
        Chainloader.PluginInfos.Clear();
        Player.m_localPlayer = null;
    }

    Outcome Coat(ICoating coating) => _chests.Coat(_player, _player.GetInventory(), "Resin", coating, out Exception _);
    int InChest => _chest.CountItems("Resin", -1, true);

    [Fact]
    public void MissingMembersAreRefusedAtConstruction()
    {
        // Each wrong type fails at construction with its own exception: the brush plug-in, the
        // cache type, string in place of Player, and Container in place of Inventory.
        Assert.Throws<TypeLoadException>(() => new ChestResinCompatibility(typeof(WaterproofBrushPlugin), typeof(Player), typeof(Recipe), typeof(Inventory)));
        Assert.Throws<MissingMemberException>(() => new ChestResinCompatibility(typeof(ChestCache), typeof(Player), typeof(Recipe), typeof(Inventory)));
        Assert.Throws<MissingMethodException>(() => new ChestResinCompatibility(typeof(EasyCraftPlugin), typeof(string), typeof(Recipe), typeof(Inventory)));
        Assert.Throws<MissingMethodException>(() => new ChestResinCompatibility(typeof(EasyCraftPlugin), typeof(Player), typeof(Recipe), typeof(Container)));
    }

    [Fact]
    public void BusySyncingOrEmptyChestsChangeNothing()
    {
        var coating = new Coating();
        // An open transaction gives ResourceBusy. With none open, the first look gives
        // Synchronizing and leaves all 5 Resin. Once the chest is emptied, the result is
        // MissingResource. The coating is never set and Current ends null.
        EasyCraftPlugin.Current = new CraftTransaction(_player, null);
        Assert.Equal(Outcome.ResourceBusy, Coat(coating));
        EasyCraftPlugin.Current = null;
        Assert.Equal(Outcome.Synchronizing, Coat(coating)); // the chest was just found; its contents are not known yet
        Assert.Equal(5, InChest);
        _chest.RemoveItem("Resin", 5, -1, true);
        Assert.Equal(Outcome.MissingResource, Coat(coating));
        Assert.False(coating.Protected);
        Assert.Null(EasyCraftPlugin.Current);
    }

    [Fact]
    public void AFailedCoatPutsTheResinBackAndACommittedOneStays()
    {
        // Poll(true) makes the chest contents known first. A coat that does not stick returns
        // Failed and puts the Resin back to 5, while a committed one leaves 4.
        EasyCraftPlugin.Cache.Poll(true);
        Assert.Equal(Outcome.Failed, Coat(new Coating { Holds = false }));
        Assert.Equal(5, InChest);
        var coating = new Coating();
        Assert.Equal(Outcome.Success, Coat(coating));
        Assert.True(coating.Protected);
        Assert.Equal(4, InChest);
        Assert.Null(EasyCraftPlugin.Current);
    }
}
