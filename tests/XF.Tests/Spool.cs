using System;
using System.IO;

namespace XF.Tests
{
    /// <summary>Points the engine's print spool at a new folder for one test.</summary>
    static class Spool
    {
        public static string Use()
        {
            string folder = Programs.TempFolder();
            Environment.SetEnvironmentVariable("XF_SPOOL_DIR", folder);
            return folder;
        }

        public static string Read(string folder, params string[] path) => File.ReadAllText(Path.Combine(folder, Path.Combine(path)));
    }
}
