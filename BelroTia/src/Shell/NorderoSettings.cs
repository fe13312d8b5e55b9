/*
 * Keeps one shared settings object: a recent-file list, per-key material choices, and file ids by
 * model path. It is read from JSON once, when Shared is first used. Every mutating method changes
 * the in-memory collections and then calls Save, which rewrites the whole file from them. The
 * choice and upload keys are lowercased both when stored and when looked up, so matching ignores
 * case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BelroTia.Cloud;
using BelroTia.Rendering;

namespace BelroTia.Shell
{
    /// <summary>Remembered per-model material choices, recent models and uploaded file ids,
    /// written to %APPDATA%\Nordero\settings.json.
    /// Corrupt-tolerant: unreadable files just start fresh; every write is best-effort.</summary>
    public sealed class NorderoSettings
    {
        /// <summary>
        /// Built by Load on first access. Load swallows read and parse errors, so a bad file gives
        /// empty settings instead of failing static initialization.
        /// </summary>
        public static NorderoSettings Shared { get; } = Load();

        public List<string> RecentFiles { get; } = new List<string>();
        private readonly Dictionary<string, Dictionary<string, string>> _choices =
            new Dictionary<string, Dictionary<string, string>>();     // key -> (layerKey -> "KIND|PURITY")
        private readonly Dictionary<string, string> _uploads = new Dictionary<string, string>();    // model path -> fileId

        private static string FolderPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Nordero");
        private static string FilePath => Path.Combine(FolderPath, "settings.json");

        private static NorderoSettings Load()
        {
            var s = new NorderoSettings();
            try
            {
                if (!File.Exists(FilePath)) return s;
                var root = JsonNode.Parse(File.ReadAllText(FilePath));
                // Entries whose Str is null, meaning they are not strings, are skipped rather than
                // aborting the load.
                foreach (var e in root["recentFiles"].Items)
                    if (e.Str != null) s.RecentFiles.Add(e.Str);
                foreach (var m in root["materialChoices"].Items)
                {
                    var key = m["key"].Str;
                    if (key == null) continue;
                    var layers = new Dictionary<string, string>();
                    foreach (var l in m["layers"].Items)
                    {
                        var layer = l["layer"].Str;
                        if (layer == null) continue;
                        var value = l["value"].Str;
                        if (value != null) layers[layer] = value;
                    }
                    // A key is kept even if none of its layers survived, in which case it maps to
                    // an empty dictionary.
                    s._choices[key] = layers;
                }
                foreach (var u in root["uploads"].Items)
                {
                    var path = u["path"].Str;
                    if (path == null) continue;
                    var fileId = u["fileId"].Str;
                    if (fileId != null) s._uploads[path] = fileId;
                }
            }
            catch { /* corrupt settings → start fresh */ }
            // If parsing throws partway, the entries already added stay in s and are returned.
            return s;
        }

        public void Save()
        {
            try
            {
                // The JSON is assembled by hand in a fixed layout, and every string goes through
                // Quote or JsonNode.Write so it is escaped.
                var sb = new StringBuilder("{\n  \"recentFiles\": [");
                sb.Append(string.Join(",", RecentFiles.ConvertAll(Quote)));
                sb.Append("],\n  \"materialChoices\": [");
                // The first flag makes commas go between choice objects, never before the first
                // one.
                bool first = true;
                foreach (var (key, layers) in _choices)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append("\n    {\"key\": ").Append(Quote(key)).Append(", \"layers\": [");
                    var parts = new List<string>();
                    foreach (var (layer, value) in layers)
                    {
                        parts.Add(JsonNode.Write(new Dictionary<string, object> { ["layer"] = layer, ["value"] = value }));
                    }
                    sb.Append(string.Join(",", parts)).Append("]}");
                }
                sb.Append("],\n  \"uploads\": [");
                {
                    var parts = new List<string>();
                    foreach (var (path, fileId) in _uploads)
                    {
                        parts.Add(JsonNode.Write(new Dictionary<string, object> { ["path"] = path, ["fileId"] = fileId }));
                    }
                    sb.Append(string.Join(",", parts)).Append("]\n}\n");
                }
                // The folder is created if absent, and the file is replaced wholesale, so the
                // in-memory collections decide what is written.
                Directory.CreateDirectory(FolderPath);
                File.WriteAllText(FilePath, sb.ToString());
            }
            catch { /* best-effort */ }
        }

        private static string Quote(string s)
        {
            string w = JsonNode.Write(new Dictionary<string, object> { ["v"] = s });
            // This relies on Write emitting no spaces. For s = "a", Write gives {"v":"a"}, which
            // is 9 characters; skipping 5 and taking 9 - 6 = 3 leaves "a" with its quotes.
            return w.Substring(5, w.Length - 6);  // {"v":"..."} → "..."
        }

        public void AddRecent(string path)
        {
            // Any existing copy is removed without regard to case, so re-adding a path moves it to
            // the front instead of duplicating it.
            RecentFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            RecentFiles.Insert(0, path);
            // The list is capped at 20, so the 21st entry, which is the oldest, is dropped.
            if (RecentFiles.Count > 20) RecentFiles.RemoveRange(20, RecentFiles.Count - 20);
            Save();
        }

        public void RemoveRecent(string path)
        {
            RecentFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            Save();
        }

        public Dictionary<string, MaterialSpec> ChoicesFor(string key)
        {
            var result = new Dictionary<string, MaterialSpec>();
            // The key is lowercased to match how SetChoice stored it.
            if (_choices.TryGetValue(key.ToLowerInvariant(), out var layers))
                foreach (var entry in layers)
                {
                    var layer = entry.Key;
                    // A stored value such as "Gold|" splits into ["Gold", ""], and the empty
                    // second part becomes a null purity.
                    var parts = entry.Value.Split('|');
                    // Values whose kind does not parse as a MaterialKind name are skipped
                    // entirely.
                    if (Enum.TryParse<MaterialKind>(parts[0], out var kind))
                    {
                        string purity = parts.Length > 1 && parts[1].Length > 0 ? parts[1] : null;
                        // A purity that is invalid for the kind is dropped to null, but the kind
                        // itself is kept.
                        result[layer] = new MaterialSpec(kind, MaterialPresets.IsValidPurity(kind, purity) ? purity : null);
                    }
                }
            return result;
        }

        public void SetChoice(string key, string layerKey, MaterialSpec spec)
        {
            string k = key.ToLowerInvariant();
            if (!_choices.TryGetValue(k, out var layers))
            {
                layers = new Dictionary<string, string>();
                _choices[k] = layers;
            }
            // A null Purity concatenates as empty, giving "KIND|", which ChoicesFor reads back as
            // null purity.
            layers[layerKey] = spec.Kind + "|" + spec.Purity;
            Save();
        }

        /// <summary>
        /// Returns null when no id is recorded for the lowercased path.
        /// </summary>
        public string UploadedFileId(string modelPath) =>
            _uploads.TryGetValue(modelPath.ToLowerInvariant(), out var v) ? v : null;

        public void SetUploadedFileId(string modelPath, string fileId)
        {
            string k = modelPath.ToLowerInvariant();
            // Passing a null fileId removes the mapping rather than storing null.
            if (fileId == null) _uploads.Remove(k);
            else _uploads[k] = fileId;
            Save();
        }
    }
}
