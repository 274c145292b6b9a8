/*
 * Checks how Inspect takes unlock counts from the two persistent files a copy can hold and rejects
 * save data that fails its inflation, signature or pickle checks. It also checks how
 * SafePersistent.Count clamps each kind of value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace TheSessionFullCG.Tests
{
    public class SafePersistentTests
    {
        private readonly Core core = new Core();

        [Fact]
        public void EachCountComesFromTheFileChangedLastForIt()
        {
            string root = Stub.Copy();
            // The stub save root already holds a persistent file; the second one goes into the
            // install's game/saves folder.
            string saved = Path.Combine(Stub.SaveRoot(root), "persistent"), local = Path.Combine(root, "game", "saves", "persistent");
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            // The game-local file holds a newer CG change and an older scene change.
            File.Copy(Stub.Data("game-persistent"), local);
            // Ageing the save root's file by an hour leaves the freshly copied local file as the
            // newer one.
            File.SetLastWriteTimeUtc(saved, DateTime.UtcNow.AddHours(-1));
            // Counts are chosen per field, not per file: the CG count comes from the local file
            // and the scene count from the save root.
            Assert.Equal("CG 9 / 16 · Scene（Extras） 3 / 8", core.Inspect(root).Detail);
            // A game-local file older than the save root's is not read.
            File.SetLastWriteTimeUtc(local, DateTime.UtcNow.AddHours(-2));
            // Both counts fall back to the save root's values.
            Assert.Equal("CG 5 / 16 · Scene（Extras） 3 / 8", core.Inspect(root).Detail);
        }

        [Fact]
        public void SaveDataThatFailsItsChecksMakesTheFolderUnsupported()
        {
            // Each name but the last is a data file copied over the save root's persistent file;
            // the last instead deletes the keys file, which sits in tokens beside the save root.
            foreach (string name in new[] { "untrusted", "tampered", "opcode", "truncated", "no keys" }) {
                string root = Stub.Copy();
                if (name == "no keys") File.Delete(Path.Combine(Stub.SaveRoot(root), "..", "tokens", "security_keys.txt"));
                else File.Copy(Stub.Data(name), Path.Combine(Stub.SaveRoot(root), "persistent"), true);
                Inspection state = core.Inspect(root);
                Assert.False(state.Supported, name);
                // Every kind of failure gives the same message.
                Assert.Equal("存档格式或校验异常，无法读取解锁数量", state.Message);
            }
        }

        [Fact]
        public void CountKeepsEachKindWithinItsTotal()
        {
            // A set, array, list and dictionary count their items, a long is taken as the count,
            // and anything else counts 0; every result is clamped to 0..total.
            Assert.Equal(3, SafePersistent.Count(new HashSet<object> { "a", "b", "c" }, 16));
            Assert.Equal(8, SafePersistent.Count(new List<object>(new object[20]), 8));
            Assert.Equal(2, SafePersistent.Count(new object[2], 8));
            Assert.Equal(1, SafePersistent.Count(new Dictionary<object,object> { { "a", true } }, 8));
            Assert.Equal(5, SafePersistent.Count(5L, 8));
            Assert.Equal(0, SafePersistent.Count(-1L, 8));
            Assert.Equal(0, SafePersistent.Count(null, 8));
            Assert.Equal(0, SafePersistent.Count("cg01", 8));
        }
    }
}
