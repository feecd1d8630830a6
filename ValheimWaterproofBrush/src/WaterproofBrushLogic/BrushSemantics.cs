/*
 * Holds shared pieces for brush logic: result codes, a decoder for 16-bit PCM WAV sound, a
 * reflection adapter for item cheat flags and crafting statistics, and inventory and coating
 * abstractions. CraftCompatibility resolves its fields and methods once in its constructor. Any
 * member it cannot find turns the matching operation into a no-op, and stat failures are reported
 * instead of thrown.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace WaterproofBrushLogic;

internal enum Outcome
{
    Success,
    MissingResource,
    FullInventory,
    AlreadyProtected,
    NotOwner,
    Failed,
    Synchronizing,
    ResourceBusy
}

internal sealed class PcmWave
{
    internal int Channels, SampleRate;
    internal float[] Samples;
    /// <summary>
    /// The stream must be seekable because the chunk walk uses Length and repositions after each
    /// chunk; the reader is built to leave the stream open.
    /// </summary>
    internal static PcmWave Read(Stream stream)
    {
        if (stream == null || !stream.CanSeek) throw new InvalidDataException("Missing embedded brush WAV");
        using (var reader = new BinaryReader(stream, Encoding.ASCII, true))
        {
            if (Tag(reader) != "RIFF") throw new InvalidDataException("Not RIFF audio");
            uint riffSize = reader.ReadUInt32();
            // The RIFF size counts bytes after the 8-byte header, so the stream must hold at least
            // size + 8 bytes; the ulong sum avoids overflow for huge sizes.
            if (riffSize + 8UL > (ulong)stream.Length || Tag(reader) != "WAVE") throw new InvalidDataException("Invalid WAV header");
            int channels=0, sampleRate=0, bits=0, format=0; byte[] data=null;
            while (stream.Position + 8 <= (long)(riffSize + 8UL))
            {
                string tag = Tag(reader); uint size = reader.ReadUInt32();
                // Odd-sized chunks carry one pad byte, so a 5-byte chunk moves the next position 6
                // bytes on; chunks over 16 MiB or running past the RIFF end are rejected.
                long next = stream.Position + size + (size & 1); if (next > (long)(riffSize + 8UL) || size > 16777216) throw new InvalidDataException("Truncated WAV chunk");
                if (tag == "fmt ")
                {
                    if (size < 16) throw new InvalidDataException("Truncated WAV format");
                    // Reads the first 16 format bytes: format tag, channels, rate, then skips byte
                    // rate and block align before bits per sample; any extra format bytes are
                    // skipped by the seek to next.
                    format = reader.ReadUInt16(); channels = reader.ReadUInt16(); sampleRate = reader.ReadInt32(); reader.ReadInt32(); reader.ReadUInt16(); bits = reader.ReadUInt16();
                } else if (tag == "data") data = reader.ReadBytes((int)size);
                stream.Position = next;
            }
            // Only uncompressed 16-bit mono or stereo is accepted, and the data must hold whole
            // frames, e.g. stereo needs a length divisible by 4.
            if (format != 1 || bits != 16 || channels < 1 || channels > 2 || sampleRate < 8000 || sampleRate > 96000 || data == null || data.Length == 0 || data.Length % (channels * 2) != 0) throw new InvalidDataException("Brush WAV must be complete PCM16 mono/stereo audio");
            float[] decoded = new float[data.Length / 2];
            // Each sample is a little-endian signed 16-bit value scaled into [-1, 1), so bytes 00
            // 80 give -32768 and -1f; stereo samples stay interleaved.
            for (int i = 0; i < decoded.Length; i++) decoded[i] = (short)(data[i*2] | data[i*2+1] << 8) / 32768f;
            return new PcmWave { Channels = channels, SampleRate = sampleRate, Samples = decoded };
        }
    }
    private static string Tag(BinaryReader reader) => Encoding.ASCII.GetString(reader.ReadBytes(4));
}

/// <summary>
/// Fields are kept only when their declared type matches exactly, so a same-named member of another
/// type counts as absent.
/// </summary>
internal sealed class CraftCompatibility
{
    const BindingFlags InstanceFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    const BindingFlags StaticFlags = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
    readonly FieldInfo _itemFlag, _bypassChecks, _stationKey;
    readonly Type _statType;
    readonly MethodInfo _incrementStat, _incrementItemCraft;
    readonly Action<string, Exception> _report;
    internal CraftCompatibility(Type itemType, Type profileType, Type statType, Type zdoVarsType, Action<string, Exception> report)
    {
        _report = report;
        _itemFlag = FindField(itemType, "m_cheated", typeof(bool), InstanceFlags);
        _bypassChecks = FindField(profileType, "s_bypassCheatChecks", typeof(bool), StaticFlags);
        _stationKey = FindField(zdoVarsType, "s_cheated", typeof(int), StaticFlags);
        _statType = statType != null && statType.IsEnum ? statType : null;
        // The overload taking a trailing bool is preferred; the two-argument one is the fallback,
        // and a non-enum stat type leaves both unresolved.
        if (_statType != null) _incrementStat = FindMethod(profileType, "IncrementStat", _statType, typeof(float), typeof(bool)) ?? FindMethod(profileType, "IncrementStat", _statType, typeof(float));
        _incrementItemCraft = FindMethod(profileType, "IncrementStatItemCraft", typeof(string), typeof(int), typeof(bool)) ?? FindMethod(profileType, "IncrementStatItemCraft", typeof(string), typeof(int));
    }
    private static FieldInfo FindField(Type type, string name, Type fieldType, BindingFlags flags)
    {
        FieldInfo field = type?.GetField(name, flags);
        return field != null && field.FieldType == fieldType ? field : null;
    }
    /// <summary>
    /// Only instance methods are searched, and a null type yields null instead of throwing.
    /// </summary>
    private static MethodInfo FindMethod(Type type, string name, params Type[] args) => type?.GetMethod(name, InstanceFlags, null, args, null);
    internal bool HasItemFlag => _itemFlag != null;
    internal string Description
    {
        get
        {
            return "itemFlag=" + (_itemFlag != null) + "; bypassField=" + (_bypassChecks != null) + "; stationFlag=" + (_stationKey != null) + "; craftStats=" + (_incrementStat != null);
        }
    }
    internal bool IsItemCheated(object item) => item != null && _itemFlag?.GetValue(item) is true;
    /// <summary>
    /// Yields the static int's current value, or null when the field was not found.
    /// </summary>
    internal int? StationCheatedKey => _stationKey?.GetValue(null) as int?;
    internal bool SetItemMetadata(object item, bool noCost, bool resourceCheated, bool stationCheated)
    {
        if (_itemFlag == null) return false;
        bool bypass = _bypassChecks != null && (bool)_bypassChecks.GetValue(null);
        // The flag is sticky: an item already marked stays marked, while a true bypass field only
        // stops new marks. Example: noCost true, bypass false, item unmarked gives true.
        bool suspect = IsItemCheated(item) || (!bypass && (noCost || resourceCheated || stationCheated));
        _itemFlag.SetValue(item, suspect);
        return suspect;
    }
    /// <summary>
    /// CraftsOrUpgrades grows by one per call and Crafts by the amount; the per-item stat follows,
    /// and each call passes the cheated flag only when the resolved overload has three parameters.
    /// </summary>
    internal void RecordCraft(object profile, string itemName, int amount, bool cheated)
    {
        if (profile == null) return;
        Increment(profile, "CraftsOrUpgrades", 1f, cheated);
        Increment(profile, "Crafts", amount, cheated);
        if (_incrementItemCraft != null) InvokeStat(_incrementItemCraft, profile, _incrementItemCraft.GetParameters().Length == 3 ? new object[] { itemName, amount, cheated } : new object[] { itemName, amount });
    }
    private void Increment(object profile, string name, float amount, bool cheated)
    {
        // Stat names absent from the enum are skipped silently rather than parsed.
        if (_incrementStat == null || !Enum.IsDefined(_statType, name)) return;
        object stat = Enum.Parse(_statType, name);
        InvokeStat(_incrementStat, profile, _incrementStat.GetParameters().Length == 3 ? new object[] { stat, amount, cheated } : new object[] { stat, amount });
    }
    private void InvokeStat(MethodInfo method, object profile, object[] args)
    {
        try { method.Invoke(profile, args); }
        catch (Exception error) { _report?.Invoke("craft.stats", error is TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : error); }
    }
}

internal interface IBrushInventory
{
    int Count(string resource);
    int FreeSlots { get; }
    /// <summary>
    /// Capture returns an opaque snapshot that only Restore is expected to take back.
    /// </summary>
    object Capture();
    void Restore(object snapshot);
    bool AddBrush();
    void Spend(string resource, int amount);
}

internal interface ICoating
{
    bool CanWrite { get; }
    bool Protected { get; set; }
}
