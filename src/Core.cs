/*
 * Checks a local game install against pinned file hashes, reports gallery unlock counts from save
 * data, and switches one game script between embedded original and patched versions. Core loads
 * the embedded blobs and hash manifest once, and Validate uses them to classify the target file as
 * original, patched or legacy-patched. Inspect combines that classification with save-file counts
 * and a running-process check into an Inspection. Apply re-runs the same checks before writing and
 * swaps the file through a verified temporary copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TheSessionFullCG
{
    /// <summary>
    /// Result of one Inspect call, filled in step by step; fields left unset after a failure keep
    /// their defaults.
    /// </summary>
    public sealed class Inspection
    {
        /// <summary>
        /// Set to true only after every check in Inspect has completed without throwing, so false
        /// means Message holds an error.
        /// </summary>
        public bool Supported;
        public bool Enabled;
        public bool Running;
        public bool NeedsUpgrade;
        /// <summary>
        /// Unlocked CG count; when Enabled it is CGTotal regardless of what the saves hold.
        /// </summary>
        public int CG;
        public int Scene;
        public string Message;
        public string Detail;
    }
    public sealed class Core
    {
        public const string DefaultDirectory = @"D:\Steam\steamapps\common\The Session";
        public const string TargetRelative = "renpy/sl2/slast.py";
        public const string AppId = "4133970";
        public const string BuildId = "23911781";
        public const int CGTotal = 16, SceneTotal = 8;
        /// <summary>
        /// Embedded script contents: the unmodified file, the current patch and an older patch
        /// still recognised for upgrade.
        /// </summary>
        private readonly byte[] original, patched, legacyPatched;
        private readonly string originalHash, patchedHash, legacyHash;
        [DllImport("kernel32.dll", SetLastError=true)] static extern IntPtr OpenProcess(uint access, bool inherit, int id);
        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder path, ref int size);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
        /// <summary>
        /// Returns the full executable path of a process, or null when the process cannot be opened
        /// or queried; the handle is always closed.
        /// </summary>
        static string ProcessImage(int id)
        {
            IntPtr h = OpenProcess(0x1000, false, id);
            if (h == IntPtr.Zero) return null;
            try {
                // 32768 characters is the buffer capacity passed in, and n is updated to the
                // length actually written.
                StringBuilder b = new StringBuilder(32768); int n = b.Capacity;
                return QueryFullProcessImageName(h, 0, b, ref n) ? b.ToString() : null;
            } finally { CloseHandle(h); }
        }
        /// <summary>
        /// Manifest of game-relative paths using forward slashes, mapped to lowercase hex SHA-256
        /// values, read from the embedded "Hashes" resource.
        /// </summary>
        private readonly Dictionary<string,string> hashes = new Dictionary<string,string>();

        /// <summary>
        /// Fails with InvalidDataException if any resource is missing or inconsistent, so a
        /// constructed Core always has usable patch data.
        /// </summary>
        public Core()
        {
            original = Resource("Original"); patched = Resource("Patched"); legacyPatched = Resource("LegacyPatched");
            originalHash = Hash(original); patchedHash = Hash(patched); legacyHash = Hash(legacyPatched);
            string text = Encoding.UTF8.GetString(Resource("Hashes"));
            // Each non-blank line must be exactly "path<TAB>hash"; a repeated path makes
            // Dictionary.Add throw.
            foreach (string line in text.Split('\n')) {
                string item = line.Trim(); if (item.Length == 0) continue;
                string[] p = item.Split('\t');
                if (p.Length != 2) throw new InvalidDataException("hash resource");
                hashes.Add(p[0], p[1]);
            }
            // The manifest entry for the target must equal the embedded original's hash, and all
            // three blobs must match their pinned values.
            if (!hashes.ContainsKey(TargetRelative) || hashes[TargetRelative] != originalHash ||
                originalHash != "4f7363e0e6dab2caa395a5fa93a01447d8edaf2fa1eef4538b2ea1881053dc09" ||
                legacyHash != "323be560e84172372aa50fe6047b0b30cb55720208a33cb9d80a913184552e17" ||
                patchedHash != "7c7fb23d5ebd353f403ce81b09a81f1294daad8d06c1bbbe3da7c3033552527b") throw new InvalidDataException("patch resource");
            // The patch must change the file's length, so original and patched content can never
            // have the same size.
            if (patched.Length == original.Length) throw new InvalidDataException("patch size");
        }
        private static byte[] Resource(string name)
        {
            // Resources are looked up as "TheSession." plus the given name.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("TheSession." + name)) {
                if (s == null) throw new InvalidDataException("missing resource");
                using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
            }
        }
        public static string Hash(byte[] b)
        {
            // Produces 64 lowercase hex characters with the dashes BitConverter inserts removed,
            // the form stored in the manifest.
            using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Rejects files longer than limit before allocating, then loops because Read may return
        /// fewer bytes than asked; a short read throws EndOfStreamException.
        /// </summary>
        public static byte[] ReadBounded(string path, int limit)
        {
            using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                if (f.Length > limit) throw new InvalidDataException("file size");
                byte[] b = new byte[f.Length]; int at = 0, n;
                while (at < b.Length && (n = f.Read(b, at, b.Length - at)) > 0) at += n;
                if (at != b.Length) throw new EndOfStreamException();
                return b;
            }
        }
        private static string Normal(string directory)
        {
            // Strips whitespace and surrounding quotes, as in a pasted path, then drops a trailing
            // separator so later root + "\\" prefix checks and length comparisons line up.
            string full = Path.GetFullPath(directory.Trim().Trim('"'));
            return full.TrimEnd(Path.DirectorySeparatorChar);
        }
        private static void PlainFile(string path)
        {
            if (!File.Exists(path)) throw new IOException("缺少游戏文件：" + Path.GetFileName(path));
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("游戏文件为链接，无法处理");
        }
        private bool Validate(string directory)
        { bool ignored; return Validate(directory, out ignored); }
        /// <summary>
        /// Returns whether the target script is patched (current or legacy) and throws IOException
        /// or InvalidDataException on any mismatch.
        /// </summary>
        private bool Validate(string directory, out bool needsUpgrade)
        {
            needsUpgrade = false;
            string root = Normal(directory);
            if (!Directory.Exists(root)) throw new IOException("请选择正确的游戏目录");
            DirectoryInfo d = new DirectoryInfo(Path.Combine(root, "game"));
            // Walks from root\game up to root itself, rejecting reparse points; for root C:\G it
            // checks C:\G\game and C:\G, then stops at C:\ because that is shorter than root.
            while (d != null && d.FullName.Length >= root.Length) {
                if ((d.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("游戏目录为链接，无法处理");
                d = d.Parent;
            }
            // The Steam app manifest is expected two levels above the install directory, alongside
            // the common folder.
            string acf = Path.GetFullPath(Path.Combine(root, "..\\..\\appmanifest_" + AppId + ".acf"));
            PlainFile(acf);
            string m = Encoding.UTF8.GetString(ReadBounded(acf, 65536));
            // The manifest must name this app, and both its installed and target build must equal
            // BuildId, so a pending update also fails.
            if (!Regex.IsMatch(m, "\"appid\"\\s+\"" + AppId + "\"") || !Regex.IsMatch(m, "\"buildid\"\\s+\"" + BuildId + "\"") ||
                !Regex.IsMatch(m, "\"TargetBuildID\"\\s+\"" + BuildId + "\"") || !Regex.IsMatch(m, "\"installdir\"\\s+\"The Session\""))
                throw new InvalidDataException("Steam 版本不匹配");
            bool enabled = false;
            // Every manifest file must exist, be a regular file, have no linked ancestor up to
            // root and hash-match, except the target, which may be in any of three states.
            foreach (KeyValuePair<string,string> item in hashes) {
                string path = Path.Combine(root, item.Key.Replace('/', Path.DirectorySeparatorChar));
                PlainFile(path);
                DirectoryInfo p = new DirectoryInfo(Path.GetDirectoryName(path));
                while (p != null && p.FullName.Length >= root.Length) {
                    if ((p.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("游戏目录为链接，无法处理");
                    p = p.Parent;
                }
                // 2 << 20 is 2,097,152 bytes, the size cap for each hashed file.
                string actual = Hash(ReadBounded(path, 2 << 20));
                if (item.Key == TargetRelative) {
                    if (actual == patchedHash) enabled = true;
                    else if (actual == legacyHash) { enabled = true; needsUpgrade = true; }
                    else if (actual != originalHash) throw new InvalidDataException("画廊文件校验失败");
                }
                else if (actual != item.Value) throw new InvalidDataException("游戏版本或文件不匹配：" + Path.GetFileName(path));
            }
            // Any top-level .rpy, .rpyc or .rpa in the game folder that the manifest does not
            // list, apart from three allowed script names, makes validation fail.
            foreach (string path in Directory.GetFiles(Path.Combine(root, "game"), "*", SearchOption.TopDirectoryOnly)) {
                string extension = Path.GetExtension(path).ToLowerInvariant(), stem = Path.GetFileNameWithoutExtension(path);
                bool known = hashes.ContainsKey("game/" + Path.GetFileName(path)) || ((extension == ".rpy" || extension == ".rpyc") && (stem == "backup" || stem == "gui" || stem == "village_navigation"));
                if ((extension == ".rpy" || extension == ".rpyc" || extension == ".rpa") && !known) throw new InvalidDataException("存在未知的游戏脚本：" + Path.GetFileName(path));
            }
            return enabled;
        }
        /// <summary>
        /// True if the game may be running; throws IOException when a Python process cannot be
        /// classified either way.
        /// </summary>
        public static bool IsRunning(string directory)
        {
            string root = Normal(directory);
            // Any process with one of these names counts as running, whatever its path.
            foreach (string name in new[] {"TheSession", "renpy"})
                foreach (Process p in Process.GetProcessesByName(name))
                    using (p) { if (!p.HasExited) return true; }
            List<int> interpreterIds = new List<int>();
            foreach (string name in new[] {"python", "pythonw"})
                foreach (Process p in Process.GetProcessesByName(name))
                {
                    try {
                        string image = ProcessImage(p.Id);
                        // Interpreters whose image path cannot be read are kept for the WMI lookup
                        // below; readable ones count only when they run from inside root.
                        if (image == null) { if (!p.HasExited) interpreterIds.Add(p.Id); }
                        else if (image.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)) return true;
                    } finally { p.Dispose(); }
                }
            if (interpreterIds.Count == 0) return false;
            try {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT ProcessId, ExecutablePath, CommandLine FROM Win32_Process WHERE Name='python.exe' OR Name='pythonw.exe'")) {
                    using (ManagementObjectCollection c = s.Get()) {
                        foreach (ManagementObject o in c) using (o) {
                            if (!interpreterIds.Contains(Convert.ToInt32(o["ProcessId"]))) continue;
                            string path = Convert.ToString(o["ExecutablePath"]), line = Convert.ToString(o["CommandLine"]);
                            // Convert.ToString turns a missing property into an empty string, so
                            // both empty means nothing can be judged and the state is reported as
                            // unknown.
                            if (path.Length == 0 && line.Length == 0) throw new IOException("无法确认游戏运行状态");
                            if (path.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase) ||
                                line.IndexOf("TheSession.py", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                line.IndexOf(root, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                        }
                    }
                }
            } catch (IOException) {
                throw;
            } catch { throw new IOException("无法确认游戏运行状态"); }
            return false;
        }
        /// <summary>
        /// Chooses the most recently changed gallery and extras values across the save-folder
        /// persistent file and a newer in-game one.
        /// </summary>
        private static void Counts(string root, string saveRoot, string tokens, out int cg, out int scenes)
        {
            // persistent.new takes precedence over persistent when present.
            string persistent = Path.Combine(saveRoot, File.Exists(Path.Combine(saveRoot, "persistent.new")) ? "persistent.new" : "persistent");
            List<string> paths = new List<string>();
            if (File.Exists(persistent)) paths.Add(persistent);
            string gamePersistent = Path.Combine(root, @"game\saves\persistent");
            string gameNew = gamePersistent + ".new";
            // With no save-folder file the baseline is DateTime.MinValue, so any in-game file is
            // accepted.
            DateTime currentTime = paths.Count == 0 ? DateTime.MinValue : File.GetLastWriteTimeUtc(persistent);
            if (File.Exists(gameNew) && File.GetLastWriteTimeUtc(gameNew) > currentTime) gamePersistent = gameNew;
            if (File.Exists(gamePersistent) && !string.Equals(gamePersistent, persistent, StringComparison.OrdinalIgnoreCase) && File.GetLastWriteTimeUtc(gamePersistent) > currentTime) paths.Add(gamePersistent);
            object cgValue = null, sceneValue = null;
            double best = -1, bestScene = -1;
            double now = (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            foreach (string path in paths) {
                Dictionary<object,object> d;
                try { d = SafePersistent.ReadFile(path, tokens); } catch (Exception e) { if (e is OutOfMemoryException) throw; throw new InvalidDataException("存档格式或校验异常，无法读取解锁数量"); }
                // Change times are clamped to now so a future timestamp cannot outrank a real one;
                // best starts at -1, so the first file with a non-negative time wins.
                double changed = Math.Min(now, SafePersistent.Changed(d, "gallery_unlocked"));
                double sceneChanged = Math.Min(now, SafePersistent.Changed(d, "extras_unlocked"));
                if (changed > best) { cgValue = SafePersistent.Field(d, "gallery_unlocked"); best = changed; }
                if (sceneChanged > bestScene) { sceneValue = SafePersistent.Field(d, "extras_unlocked"); bestScene = sceneChanged; }
            }
            cg = SafePersistent.Count(cgValue, CGTotal);
            scenes = SafePersistent.Count(sceneValue, SceneTotal);
        }
        /// <summary>
        /// Uses RENPY_PATH_TO_SAVES when set, then the nearest ancestor holding a "Ren'Py Data"
        /// folder, then the roaming application data folder.
        /// </summary>
        public static string ResolveSaveRoot(string root)
        {
            string overridePath = Environment.GetEnvironmentVariable("RENPY_PATH_TO_SAVES");
            if (!string.IsNullOrEmpty(overridePath)) return Path.Combine(overridePath, "TheSession");
            for (DirectoryInfo d = new DirectoryInfo(root); d != null; d = d.Parent) {
                string data = Path.Combine(d.FullName, "Ren'Py Data");
                if (Directory.Exists(data)) return Path.Combine(data, "TheSession");
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"RenPy\TheSession");
        }
        public Inspection Inspect(string directory, string saveRoot = null, string tokens = null)
        {
            Inspection r = new Inspection();
            try {
                string root = Normal(directory);
                bool installedUpgrade;
                r.Enabled = Validate(root, out installedUpgrade);
                r.NeedsUpgrade = installedUpgrade;
                int persistCG, persistScene;
                string resolvedSaves = saveRoot ?? ResolveSaveRoot(root);
                // Without an explicit tokens path it is a "tokens" entry beside the save root's
                // parent folder.
                string resolvedTokens = tokens ?? Path.Combine(Path.GetDirectoryName(resolvedSaves), "tokens");
                Counts(root, resolvedSaves, resolvedTokens, out persistCG, out persistScene);
                r.CG = r.Enabled ? CGTotal : persistCG;
                r.Scene = r.Enabled ? SceneTotal : persistScene;
                r.Running = IsRunning(root);
                r.Supported = true;
                r.Message = r.Running ? "请先退出游戏" : r.NeedsUpgrade ? "CG + Scene 已开启，预览待更新" : r.Enabled ? "CG + Scene 已全部开启" : "CG + Scene 尚未开启";
                r.Detail = "CG " + r.CG + " / " + CGTotal + " · Scene（Extras） " + r.Scene + " / " + SceneTotal;
            } catch (Exception e) {
                if (e is OutOfMemoryException) throw;
                // Messages from IOException and InvalidDataException are shown as-is; other
                // exceptions get a generic message, and only OutOfMemoryException escapes.
                r.Message = e is IOException || e is InvalidDataException ? e.Message : "检查失败，请确认游戏目录与文件权限";
                r.Detail = "CG — / 16 · Scene（Extras） — / 8";
            }
            return r;
        }
        /// <summary>
        /// Writes result next to target, verifies it, then swaps it in only if target still hashes
        /// to expected.
        /// </summary>
        private static void AtomicReplace(string root, string target, byte[] result, string expected)
        {
            // A GUID name with CreateNew avoids colliding with an existing file, and the same
            // directory keeps the temp on target's volume for File.Replace.
            string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                // WriteThrough and Flush(true) push the bytes to disk before the read-back hash
                // check.
                using (FileStream o = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 8192, FileOptions.WriteThrough))
                { o.Write(result, 0, result.Length); o.Flush(true); }
                if (Hash(ReadBounded(temp, 2 << 20)) != Hash(result)) throw new IOException("临时文件校验失败");
                if (IsRunning(root)) throw new IOException("请先退出游戏");
                // FileShare.Read blocks other writers while the content is checked, and
                // FileShare.Delete lets File.Replace swap the file while this handle is open.
                using (FileStream t = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                {
                    byte[] actual = new byte[t.Length]; int at = 0, n;
                    while (at < actual.Length && (n = t.Read(actual, at, actual.Length - at)) > 0) at += n;
                    if (at != actual.Length || Hash(actual) != expected) throw new IOException("画廊文件发生变化，请刷新后重试");
                    // No backup is kept, and metadata errors are ignored.
                    File.Replace(temp, target, null, true);
                }
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Returns the fresh Inspection after writing, or the prior one when nothing needs to
        /// change.
        /// </summary>
        public Inspection Apply(string directory, bool enable, string saveRoot = null, string tokens = null)
        {
            string root = Normal(directory);
            Inspection before = Inspect(root, saveRoot, tokens);
            if (!before.Supported) throw new InvalidDataException(before.Message);
            if (before.Running) throw new IOException("请先退出游戏");
            // Returns early only when already in the requested state with no pending upgrade; an
            // enabled legacy patch with enable true goes on to write the current patch.
            if (before.Enabled == enable && (!enable || !before.NeedsUpgrade)) return before;
            string target = Path.Combine(root, TargetRelative.Replace('/', Path.DirectorySeparatorChar));
            byte[] result = enable ? patched : original;
            // The hash the target must still have, derived from what Inspect saw: legacy, current
            // patch or original.
            string expected = before.Enabled ? (before.NeedsUpgrade ? legacyHash : patchedHash) : originalHash;
            // A second validation and process check catch changes since Inspect before any write.
            if (Validate(root) != before.Enabled || IsRunning(root)) throw new IOException("游戏状态发生变化，请刷新后重试");
            AtomicReplace(root, target, result, expected);
            return Inspect(root, saveRoot, tokens);
        }
    }
}
