/*
 * Runs Core against a fresh copy of the stub install in each test and checks both the bytes it
 * writes and the Inspection it reports. Enabling must produce the patched script resource and
 * disabling the original one. An older patch must read as enabled yet needing an upgrade, and a
 * running game process must block both actions. Each kind of altered, unknown or linked install
 * file must make the folder unsupported with its own message.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TheSessionFullCG.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// A new Core for each test, as xUnit makes a new class instance per test.
        /// </summary>
        private readonly Core core = new Core();

        [Fact]
        public void EnableWritesThePatchedScript()
        {
            string root = Stub.Copy();
            Inspection state = core.Apply(root, true);
            // Compared byte for byte with the patched resource, so that resource must match
            // exactly what Core writes.
            Assert.Equal(Stub.Resource("Patched.py"), File.ReadAllBytes(Stub.Target(root)));
            Assert.Equal("CG + Scene 已全部开启", state.Message);
            Assert.Equal("CG 16 / 16 · Scene（Extras） 8 / 8", state.Detail);
            // Only one file may remain in the target's folder, so enabling leaves no backup or
            // temporary file beside it.
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(Stub.Target(root))));
        }

        [Fact]
        public void DisableWritesTheOriginalBack()
        {
            string root = Stub.Copy();
            // Enabling first gives disabling a patched file to revert.
            core.Apply(root, true);
            Inspection state = core.Apply(root, false);
            Assert.Equal(Stub.Resource("Original.py"), File.ReadAllBytes(Stub.Target(root)));
            Assert.Equal("CG + Scene 尚未开启", state.Message);
        }

        [Fact]
        public void EnableUpgradesTheOlderPatch()
        {
            string root = Stub.Copy();
            File.WriteAllBytes(Stub.Target(root), Stub.Resource("LegacyPatched.py"));
            // Inspect alone reports the older patch, and Apply then rewrites it.
            Inspection before = core.Inspect(root);
            Assert.True(before.Enabled && before.NeedsUpgrade);
            Assert.Equal("CG + Scene 已开启，预览待更新", before.Message);
            Inspection after = core.Apply(root, true);
            Assert.False(after.NeedsUpgrade);
            Assert.Equal(Stub.Resource("Patched.py"), File.ReadAllBytes(Stub.Target(root)));
        }

        [Fact]
        public void ARunningGameStopsBothActions()
        {
            string root = Stub.Copy();
            // A copy of sleep carries the game's process name.
            string game = Path.Combine(root, "TheSession");
            // Copying /bin/sleep ties this test to a Unix host.
            File.Copy("/bin/sleep", game);
            // Sleeps for 60 seconds and is killed in finally, so it can't outlive a failing
            // assertion.
            using (Process p = Process.Start(game, "60")) {
                try {
                    Inspection state = core.Inspect(root);
                    Assert.True(state.Running);
                    Assert.Equal("请先退出游戏", state.Message);
                    // Apply refuses with an IOException carrying the same message Inspect shows.
                    Assert.Equal("请先退出游戏", Assert.Throws<IOException>(() => core.Apply(root, true)).Message);
                } finally { p.Kill(); }
            }
            // After the refused Apply, the target still holds the original bytes.
            Assert.Equal(Stub.Resource("Original.py"), File.ReadAllBytes(Stub.Target(root)));
        }

        [Fact]
        public void ValidateRejectsAnotherBuildUnknownFilesAndLinks()
        {
            // Each change breaks one check on its own fresh copy, and the messages below are
            // matched to it by index.
            Action<string>[] changes = {
                root => File.AppendAllText(Path.Combine(root, "game", "script.rpy"), "\n"),
                root => File.WriteAllText(Path.Combine(root, "game", "extra.rpy"), "label extra:\n"),
                root => {
                    // The manifest lies two folders above the install root; only its build id
                    // value is changed.
                    string manifest = Path.Combine(root, "..", "..", "appmanifest_4133970.acf");
                    File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("\"buildid\"\t\t\"23911781\"", "\"buildid\"\t\t\"23911782\""));
                },
                root => File.AppendAllText(Stub.Target(root), "\n"),
                root => {
                    string script = Path.Combine(root, "game", "script.rpy");
                    File.Move(script, script + ".real");
                    // The script becomes a symbolic link, made with ln, to its moved original.
                    Process.Start("ln", "-s script.rpy.real \"" + script + "\"").WaitForExit();
                },
            };
            string[] messages = { "游戏版本或文件不匹配：script.rpy", "存在未知的游戏脚本：extra.rpy", "Steam 版本不匹配", "画廊文件校验失败", "游戏文件为链接，无法处理" };
            for (int i = 0; i < changes.Length; i++) {
                string root = Stub.Copy();
                changes[i](root);
                Inspection state = core.Inspect(root);
                Assert.False(state.Supported);
                Assert.Equal(messages[i], state.Message);
                // Every unsupported folder also makes Apply throw InvalidDataException.
                Assert.Throws<InvalidDataException>(() => core.Apply(root, true));
            }
        }
    }
}
