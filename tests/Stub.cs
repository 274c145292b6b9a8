/*
 * Gives each test its own writable copy of the stubs folder in a new temp directory and builds the
 * paths tests need inside it. Copy returns the install root three levels down in the copy, and
 * SaveRoot climbs those three levels back up, so the save data sits at the copy's top.
 */
using System;
using System.IO;
using Xunit;

// The process test starts a game process that every other Inspect would see.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TheSessionFullCG.Tests
{
    /// <summary>
    /// Copies of the stand-in install and save data in stubs/, so a test may write into them.
    /// </summary>
    internal static class Stub
    {
        /// <summary>
        /// Found once per test run by walking up from the test binaries.
        /// </summary>
        public static readonly string Repository = FindRepository(AppDomain.CurrentDomain.BaseDirectory);

        public static string Copy()
        {
            // A GUID in N format makes each copy's folder new, so tests never share files.
            string to = Path.Combine(Path.GetTempPath(), "TheSessionFullCG." + Guid.NewGuid().ToString("N"));
            CopyTree(Path.Combine(Repository, "stubs"), to);
            return Path.Combine(to, "steamapps", "common", "The Session");
        }

        /// <summary>
        /// The script file Core rewrites when enabling or disabling.
        /// </summary>
        public static string Target(string root) { return Path.Combine(root, "renpy", "sl2", "slast.py"); }

        public static string SaveRoot(string root) { return Path.Combine(root, "..", "..", "..", "Ren'Py Data", "TheSession"); }

        public static byte[] Resource(string name) { return File.ReadAllBytes(Path.Combine(Repository, "src", "Resources", name)); }

        public static string Data(string name) { return Path.Combine(Repository, "tests", "data", name); }

        /// <summary>
        /// Climbs parent folders until one holds stubs; if none does, GetDirectoryName reaches null
        /// at the root and Path.Combine throws ArgumentNullException.
        /// </summary>
        private static string FindRepository(string from)
        {
            while (!Directory.Exists(Path.Combine(from, "stubs"))) from = Path.GetDirectoryName(from);
            return from;
        }

        private static void CopyTree(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            // Recurses into each subfolder after copying this folder's files.
            foreach (string folder in Directory.GetDirectories(from)) CopyTree(folder, Path.Combine(to, Path.GetFileName(folder)));
        }
    }
}
