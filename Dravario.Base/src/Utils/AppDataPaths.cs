/*
 * Builds a per-app file path under the user's application data folder, creating the directory tree
 * if needed but not the file.
 */
using System;
using System.IO;

namespace Dravario.Base.Utils
{
    public static class AppDataPaths
    {
        public static string ForApp(string appName, string filename = "state.json")
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dravario", appName);
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, filename);
        }
    }
}
