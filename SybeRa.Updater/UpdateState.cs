using System.Text.Json;

namespace SybeRa.Updater;

// State (~/.sybera/state.json): the one file that remembers what has been installed,
// what just loaded, and what refused to load. Every runtime keeps its own record, so a
// bad version of one runtime cannot make the updater give up on another.

/// <summary>
///     One runtime's view of the version folder. <see cref="Current" /> is what we believe works;
///     <see cref="Trying" /> is what just loaded and has not yet been proven; <see cref="Pending" /> is
///     a candidate that still has to be copied into the local cache. <see cref="Failed" /> lists the
///     versions that refused to load.
/// </summary>
public sealed class RuntimeState
{
    public string? Current { get; set; }
    public string? Previous { get; set; }
    public string? Pending { get; set; }

    /// <summary>Just loaded and not yet proven stable, while <see cref="Current"/> stays the version
    /// that worked before.</summary>
    public string? Trying { get; set; }

    /// <summary>How many processes ended with <see cref="Trying"/> still unproven. When the field
    /// is absent from a state file that names a <see cref="Trying"/> version, it loads as 1.</summary>
    public int TryingCount { get; set; }

    public List<string> Failed { get; set; } = new();

    /// <summary>Per-version count of failures that look like the moment rather than the build. A
    /// stored count above <see cref="UpdateState.MaxCount"/> is dropped on load.</summary>
    public Dictionary<string, int> Transient { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// A null version never counts as failed.
    /// </summary>
    public bool HasFailed(string? version) => version is not null && Failed.Contains(version);

    public void MarkFailed(string version)
    {
        if (!Failed.Contains(version))
            Failed.Add(version);
    }

    /// <summary>
    /// The list and dictionary are copied, so changes to the clone leave this record's collections
    /// untouched.
    /// </summary>
    public RuntimeState Clone() => new()
    {
        Current = Current,
        Previous = Previous,
        Pending = Pending,
        Trying = Trying,
        TryingCount = TryingCount,
        Failed = new List<string>(Failed),
        Transient = new Dictionary<string, int>(Transient, StringComparer.Ordinal),
    };
}

/// <summary>
///     The on-disk record, keyed by runtime name. Version strings are untrusted data, and they key this
///     file and go where folders go, so a value is accepted only by <see cref="PluginVersionNumber.IsValid" />
///     — a number, never a path — on the way in.
/// </summary>
public sealed class UpdateState
{
    /// <summary>The committed file's name. <see cref="Save" /> also writes <c>state.json.tmp</c>.</summary>
    public const string FileName = "state.json";

    /// <summary>
    ///     How large the stored record may be and still be read. A larger file is not loaded whole, which a
    ///     record grown by another writer or a misplaced file must not do to a plugin that starts with every
    ///     CAD session.
    /// </summary>
    public const int MaxFileBytes = 64 * 1024;

    // The largest count a stored record may carry; a larger one is dropped on load.
    public const int MaxCount = 100;

    public Dictionary<string, RuntimeState> Runtimes { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// The first lookup of a runtime stores an empty record, so the next Save writes that runtime
    /// even if nothing was set.
    /// </summary>
    public RuntimeState For(string runtime)
    {
        if (!Runtimes.TryGetValue(runtime, out RuntimeState? state))
        {
            state = new RuntimeState();
            Runtimes[runtime] = state;
        }

        return state;
    }

    /// <returns>
    ///     Null when the file is missing, too large, malformed, or unreadable. Runtimes that are not known
    ///     are skipped, and every value that is not a valid version number is dropped on the way in.
    /// </returns>
    /// <remarks>
    ///     A caller that probes whether an update exists (the plugin's updater) must not throw out of here.
    /// </remarks>
    public static UpdateState? Load(string path)
    {
        try
        {
            if (!File.Exists(path))
                return null;

            using JsonDocument doc = JsonDocument.Parse(LimitedFile.Read(path, MaxFileBytes, "状態のファイル"));
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("runtimes", out JsonElement list) ||
                list.ValueKind != JsonValueKind.Object)
                return null;

            var state = new UpdateState();
            foreach (JsonProperty property in list.EnumerateObject())
            {
                // Unknown runtime names are skipped rather than rejected, so one stray entry does
                // not discard the records of the known runtimes.
                if (Array.IndexOf(ManifestVerifier.Runtimes, property.Name) < 0)
                    continue;
                // A known runtime whose entry is not an object rejects the whole file, unlike a
                // bad single value, which is only dropped.
                if (property.Value.ValueKind != JsonValueKind.Object)
                    return null;

                JsonElement node = property.Value;
                var versions = new RuntimeState
                {
                    Current = ReadVersion(node, "current"),
                    Previous = ReadVersion(node, "previous"),
                    Pending = ReadVersion(node, "pending"),
                    Trying = ReadVersion(node, "trying"),
                };
                // Only a record that names a trying version carries a count. An absent count, or
                // one ReadCount rejects (such as 0, -3 or 101), loads as 1, so an unproven version
                // is charged for at least one process.
                if (versions.Trying is not null)
                    versions.TryingCount = node.TryGetProperty("tryingCount", out JsonElement tryingCount)
                        ? ReadCount(tryingCount) ?? 1
                        : 1;

                // A malformed count is dropped without discarding the rest of the file.
                if (node.TryGetProperty("transient", out JsonElement transient) &&
                    transient.ValueKind == JsonValueKind.Object)
                    foreach (JsonProperty entry in transient.EnumerateObject())
                        if (PluginVersionNumber.IsValid(entry.Name) && ReadCount(entry.Value) is { } count)
                            versions.Transient[entry.Name] = count;

                if (node.TryGetProperty("failed", out JsonElement failed))
                {
                    // A missing "failed" list means none have failed, but one of the wrong type
                    // rejects the whole file.
                    if (failed.ValueKind != JsonValueKind.Array)
                        return null;
                    // Non-string or invalid items are dropped one by one, and MarkFailed keeps a
                    // repeated version only once.
                    foreach (JsonElement item in failed.EnumerateArray())
                        if (item.ValueKind == JsonValueKind.String && PluginVersionNumber.IsValid(item.GetString()))
                            versions.MarkFailed(item.GetString()!);
                }

                state.Runtimes[property.Name] = versions;
            }

            return state;
        }
        // The updater consults this while a CAD waits, so an unreadable, rejected or malformed record is
        // declined rather than thrown.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or UpdateRejectedException)
        {
            return null;
        }
    }

    /// <summary>
    ///     Written through a temporary file, so a reader never sees a half-written record.
    /// </summary>
    public void Save(string path)
    {
        string tempPath = path + ".tmp";
        using (FileStream stream = File.Create(tempPath))
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("schema", 1);
            writer.WriteStartObject("runtimes");
            // Ordinal ordering makes the same state always serialize to the same text.
            foreach (KeyValuePair<string, RuntimeState> pair in
                     Runtimes.OrderBy(static entry => entry.Key, StringComparer.Ordinal))
            {
                writer.WriteStartObject(pair.Key);
                WriteVersion(writer, "current", pair.Value.Current);
                WriteVersion(writer, "previous", pair.Value.Previous);
                WriteVersion(writer, "pending", pair.Value.Pending);
                if (pair.Value.Trying is not null)
                {
                    writer.WriteString("trying", pair.Value.Trying);
                    // This mirrors Load: a trying version is never written with a count below 1,
                    // so a zero held in memory is saved as 1.
                    writer.WriteNumber("tryingCount", Math.Max(1, pair.Value.TryingCount));
                }

                if (pair.Value.Transient.Count > 0)
                {
                    writer.WriteStartObject("transient");
                    foreach (KeyValuePair<string, int> entry in
                             pair.Value.Transient.OrderBy(static e => e.Key, StringComparer.Ordinal))
                        writer.WriteNumber(entry.Key, entry.Value);
                    writer.WriteEndObject();
                }

                // The list is always written, even when empty, so every saved runtime has an array
                // for Load to check.
                writer.WriteStartArray("failed");
                foreach (string version in pair.Value.Failed)
                    writer.WriteStringValue(version);
                writer.WriteEndArray();
                writer.WriteEndObject();
            }

            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        // The writer and stream are disposed before this point, so the committed file is replaced
        // only by a fully flushed record.
        File.Move(tempPath, path, true);
    }

    /// <summary>
    /// Only a whole number from 1 to MaxCount is accepted. A fraction like 1.5 fails TryGetInt32,
    /// and zero or a negative value is treated as absent.
    /// </summary>
    private static int? ReadCount(JsonElement value) =>
        value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int count) && count > 0 && count <= MaxCount
            ? count
            : null;

    /// <summary>
    /// A missing key, a JSON null, a non-string or an invalid version all read as null. That is how
    /// the nulls WriteVersion emits come back.
    /// </summary>
    private static string? ReadVersion(JsonElement element, string name) =>
        element.TryGetProperty(name, out JsonElement value) &&
        value.ValueKind == JsonValueKind.String &&
        PluginVersionNumber.IsValid(value.GetString())
            ? value.GetString()
            : null;

    /// <summary>
    /// An absent version is written as an explicit null rather than left out.
    /// </summary>
    private static void WriteVersion(Utf8JsonWriter writer, string name, string? version)
    {
        if (version is null)
            writer.WriteNull(name);
        else
            writer.WriteString(name, version);
    }
}
