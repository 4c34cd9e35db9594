/*
 * Maps each normalised relative path to the share URL issued for it, kept as tab-separated lines
 * in a text file in the data directory. Get scans for the first matching key. Set rewrites the
 * whole file, dropping that key's old lines and appending the new one. Both calls hold the same
 * lock, and every error is swallowed, so a failure gives null from Get and leaves the file
 * unchanged from Set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Teltalor
{
    // Remembers the share links already handed out, one "path<TAB>url" per line.
    internal static class LinkCache
    {
        private static readonly object Gate = new object();

        /// <summary>
        /// Built on every access, so it follows whatever AppPaths.DataDir returns at the time of
        /// each call.
        /// </summary>
        private static string CacheFile
        {
            get { return Path.Combine(AppPaths.DataDir, "sharelinks.txt"); }
        }

        public static string Get(string relativePath)
        {
            lock (Gate)
            {
                try
                {
                    if (!File.Exists(CacheFile)) return null;
                    string key = Normalise(relativePath);
                    foreach (string line in File.ReadAllLines(CacheFile, Encoding.UTF8))
                    {
                        int tab = line.IndexOf('\t');
                        // Only the text before the first tab is the key, and keys compare ignoring
                        // case; a line with no tab never matches.
                        if (tab >= 0 && string.Equals(line.Substring(0, tab), key, StringComparison.OrdinalIgnoreCase))
                        {
                            return line.Substring(tab + 1);
                        }
                    }
                }
                catch (Exception) { }
                return null;
            }
        }

        public static void Set(string relativePath, string url)
        {
            lock (Gate)
            {
                try
                {
                    string key = Normalise(relativePath);
                    List<string> kept = new List<string>();
                    if (File.Exists(CacheFile))
                    {
                        foreach (string line in File.ReadAllLines(CacheFile, Encoding.UTF8))
                        {
                            int tab = line.IndexOf('\t');
                            // Tab-less lines and every earlier line for this key are dropped, so
                            // after a successful Set the key has exactly one line, at the end.
                            if (tab < 0) continue;
                            if (string.Equals(line.Substring(0, tab), key, StringComparison.OrdinalIgnoreCase)) continue;
                            kept.Add(line);
                        }
                    }
                    kept.Add(key + "\t" + url);
                    File.WriteAllLines(CacheFile, kept.ToArray(), Encoding.UTF8);
                }
                catch (Exception) { }
            }
        }

        private static string Normalise(string relativePath)
        {
            // Example: "\Docs\a.txt\" becomes "Docs/a.txt"; null becomes the empty key.
            return (relativePath ?? "").Replace('\\', '/').Trim('/');
        }
    }
}
