/*
 * Exposes fixed build metadata strings (commit hash, build time, version and branch) as read-only
 * static properties.
 */
using System;

namespace Dravario.Base
{
    public static class BuildInfo
    {
        public static string Hash { get { return "0f08aa6"; } }
        public static string Time { get { return "2026-10-11 10:18:39"; } }
        public static string Version { get { return "27.0.0"; } }
        public static string Branch { get { return "master"; } }
    }
}
