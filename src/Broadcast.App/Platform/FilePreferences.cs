/*
 * Stores app preferences as a JSON object. The object is read once from app-preferences.json in
 * the state directory and then kept in memory. Each getter reads from that object and uses its
 * default when an entry is missing or has the wrong type. Each setter updates the object, then
 * rewrites the whole file through a temporary sibling. Write failures leave only the in-memory
 * value changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Broadcast.Core;

namespace Broadcast.App.Platform;

/// <summary>
/// Preferences in a small JSON file under the state directory.
/// </summary>
internal sealed class FilePreferences : IPreferences
{
    private readonly string file;
    private readonly JsonObject values;

    public FilePreferences(string stateDir)
    {
        file = Path.Combine(stateDir, "app-preferences.json");
        try
        {
            // A missing file, invalid JSON, or a root that is not an object all leave an empty
            // object, so every getter starts out returning its default.
            values = File.Exists(file)
                ? JsonNode.Parse(File.ReadAllText(file)) as JsonObject ?? [] : [];
        }
        catch (Exception)
        {
            values = [];
        }
    }

    /// <summary>
    /// Returns the fallback when the key is absent, JSON null, or holds a non-boolean such as the
    /// string "true".
    /// </summary>
    private bool Bool(string key, bool fallback)
        => values[key] is JsonValue v && v.TryGetValue(out bool b) ? b : fallback;

    private void Put(string key, JsonNode value)
    {
        values[key] = value;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // The content is fully written to the .tmp file first, and only then moved over the
            // real file, so a failed write leaves the previous file in place.
            var tmp = file + ".tmp";
            File.WriteAllText(tmp, values.ToJsonString(), Encoding.UTF8);
            File.Move(tmp, file, true);
        }
        catch (Exception)
        {
            // Preferences are best-effort; the in-memory value still works.
        }
    }

    public bool KeepAwake { get => Bool("keepAwake", true); set => Put("keepAwake", value); }
    public bool WakeToRecord { get => Bool("wakeToRecord", true); set => Put("wakeToRecord", value); }
    public bool NotifyWhenReady { get => Bool("notifyWhenReady", true); set => Put("notifyWhenReady", value); }
    public bool KeepOpenShown { get => Bool("keepOpenShown", false); set => Put("keepOpenShown", value); }

    public IReadOnlySet<ServiceId> EverSignedIn
    {
        get
        {
            if (values["everSignedIn"] is not JsonArray array)
                return new HashSet<ServiceId>();
            // Each array element is read as a string; repeated ids collapse into one entry of the
            // set.
            return array.Select(n => (string)n!).OfType<string>().Select(s => new ServiceId(s)).ToHashSet();
        }
        set => Put("everSignedIn", new JsonArray(value.Select(s => (JsonNode)JsonValue.Create(s.Raw)!).ToArray()));
    }

    public PanelTab PanelTab
    {
        // Any stored value other than "library", including no value at all, reads as the Now tab.
        get => (string?)values["panelTab"] == "library" ? PanelTab.Library : PanelTab.Now;
        set => Put("panelTab", value == PanelTab.Library ? "library" : "now");
    }
}
