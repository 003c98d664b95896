/*
 * Locates the first existing config file by walking up from a list of base directories. Base
 * directories are tried in order, each with up to maxParents ancestors, and within each directory
 * the filenames are tried in list order. The first hit wins, and null means none was found.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;

namespace Dravario.Base.Utils
{
    public static class ConfigFileSearch
    {
        public static string? Find(
            IReadOnlyList<string> filenames,
            IReadOnlyList<string>? baseDirectories = null,
            int maxParents = 4)
        {
            foreach (var baseDirectory in baseDirectories ?? DefaultBaseDirectories())
            {
                var current = baseDirectory;

                // Checks maxParents + 1 levels: with the default 4, the base and four ancestors.
                // The walk stops early at the root, where GetDirectoryName returns null or the
                // same path.
                for (var level = 0; level <= maxParents; ++level)
                {
                    if (Directory.Exists(current))
                    {
                        foreach (var filename in filenames)
                        {
                            var path = Path.Combine(current, filename);
                            if (File.Exists(path))
                            {
                                return path;
                            }
                        }
                    }

                    var parent = Path.GetDirectoryName(current);
                    if (string.IsNullOrEmpty(parent) || parent == current)
                    {
                        break;
                    }

                    current = parent;
                }
            }

            return null;
        }

        public static IReadOnlyList<string> DefaultBaseDirectories()
        {
            // Deduplicates by exact string, so the same folder written with and without a trailing
            // separator is kept twice. The try blocks skip sources whose lookups throw.
            var seen = new HashSet<string>();
            var result = new List<string>();

            void Add(string? d)
            {
                if (string.IsNullOrEmpty(d) || !seen.Add(d)) return;
                result.Add(d);
            }

            Add(AppContext.BaseDirectory);
            try { Add(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)); } catch { }
            Add(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            Add(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            try { Add(Path.GetDirectoryName(Environment.ProcessPath)); } catch { }
            Add(Environment.CurrentDirectory);
            Add(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            Add(Environment.GetEnvironmentVariable("HOME"));

            return result;
        }
    }
}
