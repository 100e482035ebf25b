/*
 * Loads translated strings from the Resources.resw files under the install folder's Strings
 * directory and answers lookups by key. CandidateLanguages turns the user's language settings into
 * an ordered list of tags. Chain parses the file for each tag that has one into a dictionary,
 * once, and caches the list. TryGet walks that list in order so the most preferred language wins,
 * and Reset clears the cache so the next lookup reloads from disk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace WelnoVik
{
    /// <summary>
    /// Runtime reader of the packaged message resources:
    /// loads Strings/&lt;lang&gt;/Resources.resw straight from the install folder and serves keys, walking a
    /// culture fallback chain.
    /// </summary>
    public static class ReswLocalizer
    {
        private static readonly object _lock = new();
        /// <summary>
        /// Null until the first lookup; afterwards it holds one dictionary per language file found,
        /// in preference order.
        /// </summary>
        private static List<Dictionary<string, string>> _chain;

        private static string StringsFolder => Path.Combine(AppPaths.InstalledLocation, "Strings");

        /// <summary>Culture tags to try, in preference order, ending with a straight <c>en</c> fallback.</summary>
        public static string[] CandidateLanguages()
        {
            var tags = new List<string>();
            // An app-level language override, if set, comes first.
            try { var ovr = Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride; if (!string.IsNullOrEmpty(ovr)) tags.Add(ovr); } catch { }
            try { foreach (var l in Windows.System.UserProfile.GlobalizationPreferences.Languages) if (!string.IsNullOrEmpty(l)) tags.Add(l); } catch { }
            try { var c = CultureInfo.CurrentCulture?.Name; if (!string.IsNullOrEmpty(c)) tags.Add(c); } catch { }

            var result = new List<string>();
            foreach (var t in tags)
            {
                AddUnique(t, ref result);
                // Each tag is followed by its base language; given only fr-CA and a culture of
                // de-DE, the result is fr-CA, fr, de-DE, de, en-NZ, en-US, en.
                int dash = t.IndexOf('-'); if (dash > 0) AddUnique(t.Substring(0, dash), ref result);
            }
            // English fallbacks.
            AddUnique("en-NZ", ref result); AddUnique("en-US", ref result); AddUnique("en", ref result);
            return result.ToArray();

            // Underscores become dashes and duplicates are dropped case-insensitively, so the
            // earliest occurrence keeps its place.
            static void AddUnique(string tag, ref List<string> list) { if (string.IsNullOrEmpty(tag)) return; var norm = tag.Replace('_', '-'); if (!list.Contains(norm, StringComparer.OrdinalIgnoreCase)) list.Add(norm); }
        }

        private static List<Dictionary<string, string>> Chain()
        {
            lock (_lock)
            {
                // Built once per cache lifetime; the lock stops concurrent first calls from
                // loading the files twice.
                if (_chain != null) return _chain;
                var chain = new List<Dictionary<string, string>>();
                foreach (var tag in CandidateLanguages())
                {
                    try
                    {
                        var file = Path.Combine(StringsFolder, tag, "Resources.resw");
                        // Languages without a file are skipped, so the chain may be shorter than
                        // the tag list, or empty.
                        if (!File.Exists(file)) continue;
                        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
                        // A malformed file throws here and is skipped without stopping the later
                        // languages.
                        var doc = System.Xml.Linq.XDocument.Load(file);
                        foreach (var d in doc.Root.Elements("data"))
                        {
                            var name = (string)d.Attribute("name"); var val = d.Element("value")?.Value?.Trim();
                            // Values are trimmed; a later data element with the same name
                            // overwrites an earlier one in the same file.
                            if (!string.IsNullOrEmpty(name) && val != null) dict[name] = val;
                        }
                        chain.Add(dict);
                    }
                    catch { }
                }
                // The result is cached even when empty, so files added later are seen only after
                // Reset.
                return _chain = chain;
            }
        }

        /// <summary>Most specific translation of <paramref name="key"/> available, or false if none.</summary>
        public static bool TryGet(string key, out string value)
        {
            value = null;
            if (string.IsNullOrEmpty(key)) return false;
            // Empty values are skipped so that the next language can supply the text.
            foreach (var dict in Chain())
                if (dict.TryGetValue(key, out var v) && !string.IsNullOrEmpty(v)) { value = v; return true; }
            return false;
        }

        /// <summary>Drop the cached chain.</summary>
        public static void Reset() { lock (_lock) _chain = null; }
    }
}
