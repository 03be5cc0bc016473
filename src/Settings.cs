/*
 * Builds the ordered list of download base addresses for the given folder: url= lines from the ini
 * file first, then the built-in address, each one normalized and filtered by Add.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DalvoZo {
    /// <summary>
    /// Built-in address last, so addresses from DalvoZo.ini are tried first.
    /// </summary>
    static class Settings {
        // address list, in order: optional lines in DalvoZo.ini first, then the built-in one
        public static List<string> Urls(string root) {
            var list = new List<string>();
            var ini = Path.Combine(root, Engine.IniName);
            try {
                if (File.Exists(ini)) {
                    foreach (var ln in File.ReadAllLines(ini)) {
                        var t = ln.Trim();
                        int i = t.IndexOf('=');
                        // Only lines whose key is url, in any case, count, and lines starting with
                        // ; are skipped. A read error is logged, which leaves just the built-in
                        // address.
                        if (i > 0 && !t.StartsWith(";") && t.Substring(0, i).Trim().ToLowerInvariant() == "url")
                            Add(list, t.Substring(i + 1).Trim());
                    }
                }
            } catch (Exception e) { Log.Write("ini: " + e.Message); }
            Add(list, "https://game-downloads.example/client/");
            return list;
        }
        static void Add(List<string> list, string u) {
            // The trailing slash is added before the duplicate check, so an address written with
            // and without it counts once.
            if (!u.EndsWith("/")) u += "/";
            Uri x; if (!Uri.TryCreate(u, UriKind.Absolute, out x) || (x.Scheme != "https" && x.Scheme != "http")) { Log.Write("address not used: " + u); return; }
            // Hosts ending in .invalid are logged and skipped.
            if (x.Host.EndsWith(".invalid")) { Log.Write("address not set yet: " + u); return; }
            if (!list.Contains(u)) list.Add(u);
        }
    }
}
