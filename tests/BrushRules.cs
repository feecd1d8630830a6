/*
 * Unit tests for brush crafting and coating transactions, cheat flags and stat recording, WAV
 * decoding, wood detection, server-side rain protection and the weather transpiler. The fake
 * Inventory and Coating record every call and can be set to fail at chosen points. This lets tests
 * check both the returned Outcome and whether rollback restored the captured snapshot. Server
 * tests run inside OnServer, which installs the protection patches plus a Harmony prefix on
 * ZDO.Deserialize that throws while a static flag is set. Its finally block resets the flag and
 * removes every patch so nothing leaks into later tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using WaterproofBrushLogic;
using Xunit;

/// <summary>Runs the stand-in host; string steps are command lines, Action steps run in between, mid-session.</summary>
public class BrushRules
{
    /// <summary>
    /// ZDO key that the server tests set and read back to mark a piece as coated.
    /// </summary>
    const int Coated = -166505142;

    /// <summary>
    /// Count returns Resin for any resource name. AddBrush increments Added before comparing it
    /// with Accept, so a rejected call is still counted: with Accept = 1, the second call makes
    /// Added 2 and returns false.
    /// </summary>
    sealed class Inventory : IBrushInventory
    {
        internal readonly object Snapshot = new object();
        internal object Restored;
        internal int Resin = 1, Slots = 10, Accept = int.MaxValue, Added;
        internal bool SpendWorks = true, RestoreFails;
        public int Count(string resource) => Resin;
        public int FreeSlots => Slots;
        public object Capture() => Snapshot;
        /// <summary>
        /// When RestoreFails is set, it throws before recording, so Restored stays null.
        /// </summary>
        public void Restore(object snapshot) { if (RestoreFails) throw new IOException("restore"); Restored = snapshot; }
        public bool AddBrush() => ++Added <= Accept;
        /// <summary>
        /// With SpendWorks false, Resin is left unchanged, so a spend that did not take effect can
        /// be observed.
        /// </summary>
        public void Spend(string resource, int amount) { if (SpendWorks) Resin -= amount; }
    }

    sealed class Coating : ICoating
    {
        internal bool Owner = true, Holds = true, ClearFails, Value;
        internal readonly List<bool> Writes = new List<bool>();
        public bool CanWrite => Owner;
        public bool Protected
        {
            get => Value;
            // Every write is recorded, including failed ones. Clearing throws after recording when
            // ClearFails is set. Setting true stores true only if Holds, so a write that does not
            // hold reads back as false.
            set { Writes.Add(value); if (!value && ClearFails) throw new IOException("clear"); Value = value && Holds; }
        }
    }

    /// <summary>
    /// Boundaries: 0 and 101 throw, while 1 and 100 succeed. Slots = 100 lets the largest craft
    /// fit.
    /// </summary>
    [Theory]
    [InlineData(0, false)]
    [InlineData(101, false)]
    [InlineData(1, true)]
    [InlineData(100, true)]
    public void CraftAcceptsOneToHundredBrushes(int amount, bool allowed)
    {
        var inventory = new Inventory { Slots = 100 };
        if (!allowed) { Assert.Throws<ArgumentOutOfRangeException>(() => Transactions.Craft(inventory, amount, false, out _)); return; }
        Assert.Equal(Outcome.Success, Transactions.Craft(inventory, amount, false, out Exception error));
        Assert.Null(error);
        Assert.Equal(amount, inventory.Added);
    }

    [Fact]
    public void CraftNeedsAFreeSlotPerBrush()
    {
        // Two free slots cannot hold three brushes, so Craft refuses before adding anything and
        // has nothing to restore.
        var inventory = new Inventory { Slots = 2 };
        Assert.Equal(Outcome.FullInventory, Transactions.Craft(inventory, 3, false, out _));
        Assert.Equal(0, inventory.Added);
        Assert.Null(inventory.Restored);
    }

    [Fact]
    public void CraftRollsBackWhenTheInventoryRejectsABrush()
    {
        // With Accept = 1, the first add succeeds and the second fails, leaving Added at 2; the
        // third is never tried. Craft then reports Failed with an InvalidOperationException and
        // restores the snapshot taken beforehand.
        var inventory = new Inventory { Accept = 1 };
        Assert.Equal(Outcome.Failed, Transactions.Craft(inventory, 3, false, out Exception error));
        Assert.IsType<InvalidOperationException>(error);
        Assert.Equal(2, inventory.Added);
        Assert.Same(inventory.Snapshot, inventory.Restored);

        // If the restore itself fails, Craft throws an AggregateException instead of returning an
        // Outcome.
        inventory = new Inventory { Accept = 1, RestoreFails = true };
        Assert.Throws<AggregateException>(() => Transactions.Craft(inventory, 3, false, out _));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void CoatRefusesProtectedOrForeignPieces(bool resin)
    {
        var inventory = new Inventory();
        var coating = new Coating { Value = true };
        Assert.Equal(Outcome.AlreadyProtected, Transactions.Coat(coating, inventory, resin, out _));
        // Resin is checked after both refusals, so neither call spent any. Only this non-owned
        // coating's writes are checked.
        coating = new Coating { Owner = false };
        Assert.Equal(Outcome.NotOwner, Transactions.Coat(coating, inventory, resin, out _));
        Assert.Empty(coating.Writes);
        Assert.Equal(1, inventory.Resin);
    }

    [Fact]
    public void CoatWithResinSpendsExactlyOne()
    {
        // A successful resin coat takes Resin from 3 to 2 and never calls Restore.
        var inventory = new Inventory { Resin = 3 };
        var coating = new Coating();
        Assert.Equal(Outcome.Success, Transactions.Coat(coating, inventory, true, out _));
        Assert.Equal(2, inventory.Resin);
        Assert.True(coating.Value);
        Assert.Null(inventory.Restored);

        // With no resin, Coat refuses before writing to the coating.
        inventory = new Inventory { Resin = 0 };
        Assert.Equal(Outcome.MissingResource, Transactions.Coat(coating = new Coating(), inventory, true, out _));
        Assert.Empty(coating.Writes);
    }

    [Fact]
    public void CoatWithResinRollsBackAnUnverifiedSpend()
    {
        // The spend leaves Resin at 1. Coat reports Failed, restores the snapshot and never writes
        // to the coating.
        var inventory = new Inventory { SpendWorks = false };
        var coating = new Coating();
        Assert.Equal(Outcome.Failed, Transactions.Coat(coating, inventory, true, out Exception error));
        Assert.NotNull(error);
        Assert.Same(inventory.Snapshot, inventory.Restored);
        Assert.Empty(coating.Writes);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ACoatThatDoesNotHoldIsRolledBack(bool resin)
    {
        var inventory = new Inventory();
        // Writing true does not hold, so Coat writes false to clear it, giving the writes [true,
        // false]. The inventory snapshot is restored only in the resin case.
        var coating = new Coating { Holds = false };
        Assert.Equal(Outcome.Failed, Transactions.Coat(coating, inventory, resin, out Exception error));
        Assert.NotNull(error);
        Assert.Equal(new[] { true, false }, coating.Writes);
        Assert.Same(resin ? inventory.Snapshot : null, inventory.Restored);

        // A failure during rollback, either restoring the inventory or clearing the coating,
        // surfaces as an AggregateException.
        if (resin) Assert.Throws<AggregateException>(() => Transactions.Coat(new Coating { Holds = false }, new Inventory { RestoreFails = true }, true, out _));
        else Assert.Throws<AggregateException>(() => Transactions.Coat(new Coating { Holds = false, ClearFails = true }, out _));
    }

    /// <summary>
    /// These types copy the member names that CraftCompatibility looks up by reflection. Profile3
    /// has stat methods that take a cheated argument plus s_bypassCheatChecks, Profile2 has
    /// two-argument methods, and FailingProfile throws from IncrementStat. The methods are private,
    /// so only reflection can reach them.
    /// </summary>
    class Item { internal bool m_cheated; }
    enum Stat { Deaths, CraftsOrUpgrades, Crafts }
    static class Vars { internal static int s_cheated = 77; }
    abstract class Profile { internal readonly List<string> Calls = new List<string>(); }
    sealed class Profile3 : Profile
    {
        internal static bool s_bypassCheatChecks;
        void IncrementStat(Stat stat, float amount, bool cheated) => Calls.Add(stat + " " + amount + " " + cheated);
        void IncrementStatItemCraft(string item, int amount, bool cheated) => Calls.Add(item + " " + amount + " " + cheated);
    }
    sealed class Profile2 : Profile
    {
        void IncrementStat(Stat stat, float amount) => Calls.Add(stat + " " + amount);
        void IncrementStatItemCraft(string item, int amount) => Calls.Add(item + " " + amount);
    }
    sealed class FailingProfile : Profile
    {
        void IncrementStat(Stat stat, float amount) => throw new InvalidOperationException("stats");
        void IncrementStatItemCraft(string item, int amount) => Calls.Add(item + " " + amount);
    }

    /// <summary>
    /// Any one cheat source flags the item unless bypass is set. With bypass and no cheat sources,
    /// an item already marked stays marked (last row).
    /// </summary>
    [Theory]
    [InlineData(false, false, false, false, false, false)]
    [InlineData(true, false, false, false, false, true)]
    [InlineData(false, true, false, false, false, true)]
    [InlineData(false, false, true, false, false, true)]
    [InlineData(true, true, true, true, false, false)]
    [InlineData(false, false, false, true, true, true)]
    public void CraftedItemIsFlaggedForCheats(bool noCost, bool resource, bool station, bool bypass, bool wasCheated, bool flagged)
    {
        var compat = new CraftCompatibility(typeof(Item), typeof(Profile3), typeof(Stat), typeof(Vars), null);
        // StationCheatedKey is read from Vars.s_cheated.
        Assert.Equal(77, compat.StationCheatedKey);
        var item = new Item { m_cheated = wasCheated };
        Profile3.s_bypassCheatChecks = bypass;
        try { Assert.Equal(flagged, compat.SetItemMetadata(item, noCost, resource, station)); }
        finally { Profile3.s_bypassCheatChecks = false; }
        Assert.Equal(flagged, item.m_cheated);

        // When the types lack the expected members, SetItemMetadata returns false and
        // StationCheatedKey is null rather than throwing.
        var without = new CraftCompatibility(typeof(object), typeof(object), typeof(object), typeof(object), null);
        Assert.False(without.SetItemMetadata(new object(), true, true, true));
        Assert.Null(without.StationCheatedKey);
    }

    /// <summary>
    /// Profile3 calls carry the cheated flag and Profile2 calls omit it. With FailingProfile, both
    /// IncrementStat calls fail and each is reported under "craft.stats", while the item craft is
    /// still recorded.
    /// </summary>
    [Theory]
    [InlineData(typeof(Profile3), "CraftsOrUpgrades 1 True|Crafts 3 True|Brush 3 True")]
    [InlineData(typeof(Profile2), "CraftsOrUpgrades 1|Crafts 3|Brush 3")]
    [InlineData(typeof(FailingProfile), "Brush 3")]
    public void CraftIsRecordedWithTheProfilesStatMethods(Type type, string calls)
    {
        var reported = new List<string>();
        var compat = new CraftCompatibility(typeof(Item), type, typeof(Stat), typeof(Vars), (context, e) => reported.Add(context + ":" + e.Message));
        var profile = (Profile)Activator.CreateInstance(type, true);
        compat.RecordCraft(profile, "Brush", 3, true);
        Assert.Equal(calls, string.Join("|", profile.Calls));
        Assert.Equal(type == typeof(FailingProfile) ? new[] { "craft.stats:stats", "craft.stats:stats" } : new string[0], reported);
    }

    /// <summary>
    /// Builds a RIFF WAV with a 16-byte fmt chunk at 22050 Hz, leaving byte rate and block align at
    /// zero. The data chunk holds four 16-bit samples (8 bytes), so the RIFF size is 44. A nonzero
    /// extra makes the declared data size larger than the bytes actually written.
    /// </summary>
    static MemoryStream Wav(int format, int channels, int bits, int extra = 0)
    {
        byte[] data = new short[] { 16384, -32768, 0, 8192 }.SelectMany(BitConverter.GetBytes).ToArray();
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        w.Write("RIFF"u8); w.Write(36 + data.Length); w.Write("WAVEfmt "u8); w.Write(16);
        w.Write((short)format); w.Write((short)channels); w.Write(22050); w.Write(0); w.Write((short)0); w.Write((short)bits);
        w.Write("data"u8); w.Write(data.Length + extra); w.Write(data);
        stream.Position = 0;
        return stream;
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    public void WaveReadsPcm16(int channels)
    {
        PcmWave wave = PcmWave.Read(Wav(1, channels, 16));
        Assert.Equal(channels, wave.Channels);
        Assert.Equal(22050, wave.SampleRate);
        // Samples are scaled by 32768: 16384 → 0.5, -32768 → -1, 8192 → 0.25. With two channels,
        // the same four values form two interleaved frames.
        Assert.Equal(new[] { 0.5f, -1f, 0f, 0.25f }, wave.Samples);
        // Also decodes the WAV embedded in the plugin assembly.
        Assert.NotEmpty(PcmWave.Read(typeof(WaterproofBrushPlugin).Assembly.GetManifestResourceStream("ValheimWaterproofBrush.BrushRub.wav")).Samples);
    }

    /// <summary>
    /// Rejected cases: format 0 passes a null stream, format 3 (IEEE float) and 8-bit PCM are
    /// refused, and extra = 4 declares more data than is present.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 0)]
    [InlineData(3, 16, 0)]
    [InlineData(1, 8, 0)]
    [InlineData(1, 16, 4)]
    public void WaveRefusesOtherAudio(int format, int bits, int extra)
    {
        Assert.Throws<InvalidDataException>(() => PcmWave.Read(format == 0 ? null : Wav(format, 1, bits, extra)));
    }

    [Theory]
    [InlineData(WearNTear.MaterialType.Wood, true)]
    [InlineData(WearNTear.MaterialType.HardWood, true)]
    [InlineData(WearNTear.MaterialType.Stone, false)]
    public void OnlyWoodCanBeCoated(WearNTear.MaterialType material, bool wood)
    {
        WearNTear wear = new GameObject("x").AddComponent<WearNTear>();
        wear.m_materialType = material;
        Assert.Equal(wood, WaterproofBrushPlugin.IsWood(wear));
        // Destroys the GameObject created for this case.
        UnityEngine.Object.Destroy(wear.gameObject);
    }

    [Fact]
    public void NativeRainFieldsAreWrittenOnceForCoatedPieces()
    {
        var world = new ZDOMan();
        ZDO zdo = world.CreateNewZDO(Vector3.zero, 1);
        Assert.False(BrushServerProtection.ApplyNative(zdo));
        zdo.Set(Coated, true);
        Assert.True(BrushServerProtection.ApplyNative(zdo));
        Assert.True(zdo.GetBool("HasFields", false) && zdo.GetBool("HasFieldsWearNTear", false));
        Assert.False(zdo.GetBool("WearNTear.m_noRoofWear", true));
        Assert.False(BrushServerProtection.ApplyNative(zdo));
    }

    /// <summary>
    /// Static because the Harmony prefix is a static method; test bodies toggle it mid-run.
    /// </summary>
    static bool _failDeserialize;
    static void FailDeserialize() { if (_failDeserialize) throw new IOException("injected"); }

    static void OnServer(Action<ZDOMan, List<string>> body)
    {
        var world = new ZDOMan();
        ZNet net = new GameObject("n").AddComponent<ZNet>();
        var log = new List<string>();
        var fault = new Harmony("tests.brushrules.fault");
        try
        {
            BrushServerProtection.Install(log.Add);
            // The prefix runs before every ZDO.Deserialize and throws while _failDeserialize is
            // set.
            fault.Patch(AccessTools.Method(typeof(ZDO), "Deserialize"), new HarmonyMethod(typeof(BrushRules), nameof(FailDeserialize)));
            body(world, log);
        }
        finally
        {
            _failDeserialize = false;
            fault.UnpatchAll(fault.Id);
            BrushServerProtection.Uninstall();
            UnityEngine.Object.Destroy(net.gameObject);
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ServerKeepsTheCoatingWhenAnUpdateDropsIt(bool coated)
    {
        // After the host receives the ZDO, the coated key reads back as set: true stays true and
        // false is not turned into true.
        OnServer((world, log) =>
        {
            ZDO zdo = world.CreateNewZDO(Vector3.zero, 1);
            zdo.Set(Coated, coated);
            StandInHost.Host.Receive(zdo, false);
            Assert.Equal(coated, zdo.GetBool(Coated, false));
        });
    }

    [Fact]
    public void ServerRetriesAFailedRefresh()
    {
        OnServer((world, log) =>
        {
            ZDO original = world.CreateNewZDO(new Vector3(1f, 2f, 3f), 5);
            StandInHost.Host.Receive(original, true);
            _failDeserialize = true;
            // With Deserialize failing, Update keeps the original object and logs exactly one
            // refresh failure.
            world.Update(0f);
            Assert.Same(original, world.Objects.Single());
            Assert.Single(log, l => l.StartsWith("[serverweather.refresh.failed]"));

            _failDeserialize = false;
            // On the retry the object is replaced by a new copy that keeps the coating and has the
            // native rain field written. Its uid is force-sent exactly once.
            world.Update(0f);
            ZDO copy = world.Objects.Single();
            Assert.NotSame(original, copy);
            Assert.True(copy.GetBool(Coated, false));
            Assert.False(copy.GetBool("WearNTear.m_noRoofWear", true));
            Assert.Equal(new[] { copy.m_uid }, world.m_forceSent);
        });
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    public void WeatherTranspilerNeedsExactlyTwoRainChecks(int reads)
    {
        FieldInfo rain = typeof(WearNTear).GetField("m_noRoofWear"), health = typeof(WearNTear).GetField("m_health");
        // Each instruction is cloned because Enumerable.Repeat yields the same instance every
        // time. The list holds `reads` loads of m_noRoofWear, then a load of m_health and a ret.
        var code = Enumerable.Repeat(new CodeInstruction(OpCodes.Ldfld, rain), reads).Select(i => new CodeInstruction(i))
            .Append(new CodeInstruction(OpCodes.Ldfld, health)).Append(new CodeInstruction(OpCodes.Ret)).ToList();
        // The transpiler throws unless there are exactly two rain reads. With two, both are
        // replaced by AllowWeatherWear calls, and the health load is left untouched.
        if (reads != 2) { Assert.Throws<InvalidOperationException>(() => BrushWeatherProtection.Transpiler(code).ToList()); return; }
        var result = BrushWeatherProtection.Transpiler(code).ToList();
        Assert.Equal(2, result.Count(i => i.opcode == OpCodes.Call && ((MethodInfo)i.operand).Name == "AllowWeatherWear"));
        Assert.DoesNotContain(result, i => Equals(i.operand, rain));
        Assert.Contains(result, i => i.opcode == OpCodes.Ldfld && Equals(i.operand, health));
    }

    [Theory]
    [InlineData("upgrade", "The Waterproof Brush has no upgrades.")]
    [InlineData("away", "Use a workbench to craft the Waterproof Brush.")]
    [InlineData("selftest", "Brush inventory self-test failed. Please send BepInEx/LogOutput.log.")]
    public void CraftGuardsRefuseAndAddNothing(string guard, string message)
    {
        // The action runs during the scripted session. "upgrade" passes an existing item as the
        // upgrade, "away" moves the player 30 units from the origin, and "selftest" adds a second
        // ObjectDB. Each case expects its centre message and no brush in the inventory line.
        string output = HostRun.Probe(null, "frames 2\nprobe\nstatus", new Action[] { () =>
        {
            Player player = Player.m_localPlayer;
            if (guard == "away") player.transform.position = new Vector3(0f, 0f, 30f);
            if (guard == "selftest") new GameObject("other db").AddComponent<ObjectDB>();
            ItemDrop.ItemData upgrade = guard == "upgrade" ? player.GetInventory().GetAllItems()[0] : null;
            WaterproofBrushPlugin.Instance.CompleteCraft(InventoryGui.instance, player, WaterproofBrushPlugin.BrushRecipe, upgrade, false, 1);
        } });
        Assert.Contains("message Center: " + message, output);
        Assert.DoesNotContain("WaterproofingBrush", HostRun.Line(output, "inventory "));
    }
}
