/*
 * Tests registration, recipe learning, crafting limits and the diagnostic dump. The Craft script
 * opens the inventory, crafts one brush and closes it, and the other test classes start from it.
 * The registration test probes inside the running world, reading ObjectDB and ZNetScene
 * dictionaries by reflection. The others read status lines and log markers only.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class CraftJobs
{
    internal const string Craft = "inventory open\ncraft WaterproofingBrush\ninventory close\n";

    [Fact]
    public void J3_BrushIsRegisteredUnderEveryName()
    {
        string output = HostRun.Probe(null, "frames 2\nprobe", new System.Action[] { () =>
        {
            GameObject brush = WaterproofBrushPlugin.BrushPrefab;
            var byHash = (Dictionary<int, GameObject>)typeof(ObjectDB).GetField("m_itemByHash", (System.Reflection.BindingFlags)36).GetValue(ObjectDB.instance);
            var named = (Dictionary<int, GameObject>)typeof(ZNetScene).GetField("m_namedPrefabs", (System.Reflection.BindingFlags)36).GetValue(ZNetScene.instance);
            Assert.Same(brush, ObjectDB.instance.GetItemPrefab("WaterproofingBrush"));
            // The same prefab must be found by name and by the legacy hash, in both the item and
            // the scene registers.
            Assert.Same(brush, byHash[WaterproofBrushPlugin.LegacyBrushHash]);
            Assert.Same(brush, ZNetScene.instance.GetPrefab("WaterproofingBrush"));
            Assert.Same(brush, named[WaterproofBrushPlugin.LegacyBrushHash]);
            Recipe recipe = Assert.Single(ObjectDB.instance.m_recipes, WaterproofBrushPlugin.IsBrushRecipe);
            Assert.Empty(recipe.m_resources);
            Assert.Equal("$piece_workbench", recipe.m_craftingStation.m_name);
            // CopyOtherDB rebuilds the registers, and the legacy hash must still map to the brush
            // afterwards.
            ObjectDB.instance.CopyOtherDB(ObjectDB.instance); // rebuilds the registers of a registered ObjectDB
            Assert.Same(brush, byHash[WaterproofBrushPlugin.LegacyBrushHash]);
        } });
        Assert.Contains("[register.ok] prefab=WaterproofingBrush;", output);
        Assert.Contains("station=$piece_workbench; cost=free; network=True", output);
    }

    [Fact]
    public void J4_RecipeIsLearnedOnlyAtTheWorkbench()
    {
        // Standing at z = 30 for 40 frames teaches nothing; staying put next to the start learns
        // the recipe.
        string away = HostRun.Run("goto 0 0 30\nframes 40\nstatus");
        Assert.Equal("known recipes: ", HostRun.Line(away, "known recipes"));
        string near = HostRun.Run("frames 40\nstatus");
        Assert.Equal("known recipes: Waterproof Brush", HostRun.Line(near, "known recipes"));
    }

    [Fact]
    public void J5_CraftAddsFreeBrushesAndCountsStats()
    {
        // One craft plus a craft of 3 gives four brushes in separate slots. Wood stays 20->20
        // because the recipe is free, and the self-test marker appears once.
        string output = HostRun.Run("frames 40\ninventory open\ncraft WaterproofingBrush\ncraft WaterproofingBrush 3\nstatus");
        Assert.Contains("[craft.complete] recipe=Recipe_WaterproofingBrush", output);
        Assert.Equal(1, HostRun.Count(output, "[selftest.ok]"));
        Assert.Contains("[craft.ok] brushes=1; wood=20->20", output);
        Assert.Contains("[craft.ok] brushes=3; wood=20->20", output);
        Assert.Equal(4, HostRun.Count(HostRun.Line(output, "inventory"), "WaterproofingBrush x1"));
        Assert.Contains("Crafts=4", HostRun.Line(output, "stats"));
    }

    [Fact]
    public void J5_CraftIsRefusedWithoutSlotsOrAwayFromTheWorkbench()
    {
        // Filling the inventory with 28 hammers leaves too few free slots for 3 brushes, so
        // nothing is added. A craft after moving 30 m away is refused the same way.
        string full = HostRun.Run("give Hammer 28\ninventory open\ncraft WaterproofingBrush 3\nstatus");
        Assert.Contains("message Center: You need 3 empty inventory slot(s).", full);
        Assert.DoesNotContain("WaterproofingBrush", HostRun.Line(full, "inventory"));
        string away = HostRun.Run("inventory open\ngoto 0 0 30\ncraft WaterproofingBrush\nstatus");
        Assert.Contains("message Center: Use a workbench to craft the Waterproof Brush.", away);
        Assert.DoesNotContain("WaterproofingBrush", HostRun.Line(away, "inventory"));
    }

    [Fact]
    public void J6_DiagnosticsDumpStatusOnKeyAndOnSelection()
    {
        // F10 dumps status; the raycast line appears only while the crafting screen is open.
        // selectedIsBrush=True appears twice: once on selection and once on F10.
        string closed = HostRun.Run("frames 2\npress F10");
        Assert.Contains("[status] version=1.0.25; ready=True; prefab=True; recipe=True", closed);
        Assert.Contains("[status.patches] DoCrafting owners=valheim.waterproofbrush", closed);
        Assert.DoesNotContain("[status.raycast]", closed);
        string open = HostRun.Run("inventory open\ncraft WaterproofingBrush\nframes 60\npress F10");
        Assert.Equal(2, HostRun.Count(open, "selectedIsBrush=True"));
        Assert.Contains("[status.raycast] Craft button centre hits=CraftButton (routesToCraft=True)", open);
    }
}
