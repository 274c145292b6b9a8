/*
 * Drives ReferenceStyleForm through its controls the way a user would, then checks its status
 * texts and button states. Start and Checked show the form and set a path, and Until keeps the
 * message loop running by polling. Results produced after background work therefore reach the form
 * while the test waits.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TheSessionFullCG.Tests
{
    /// <summary>
    /// Runs the window as Program starts it, under the X server in DISPLAY, pumping its messages
    /// on the test thread.
    /// </summary>
    public class FormTests
    {
        private static ReferenceStyleForm Start()
        {
            // Anything the form posts back through the current context is then run by the DoEvents
            // calls in Until on this thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Application.EnableVisualStyles();
            ReferenceStyleForm form = new ReferenceStyleForm();
            form.Show();
            // Waits for the first check of the default path to finish.
            Until(() => form.CurrentState != null);
            return form;
        }

        private static ReferenceStyleForm Checked(string root)
        {
            ReferenceStyleForm form = Start();
            form.PathBox.Text = root;
            form.RefreshButton.PerformClick();
            // Waiting until Busy clears keeps the asserts from seeing a check that is still
            // running.
            Until(() => !form.Busy);
            return form;
        }

        private static void Until(Func<bool> done)
        {
            // Polls every 10 ms, pumping messages each time, and fails the test after 30 seconds.
            DateTime end = DateTime.UtcNow.AddSeconds(30);
            while (!done()) {
                Assert.True(DateTime.UtcNow < end, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void ShowingTheWindowChecksThePathInItsBox()
        {
            using (ReferenceStyleForm form = Start()) {
                // The default folder is a Windows path that no machine here has.
                Assert.Equal("请选择正确的游戏目录", form.MainStatus.Text);
                // With no valid folder, neither action is offered.
                Assert.False(form.EnableButton.Enabled || form.DisableButton.Enabled);
            }
        }

        [Fact]
        public void RefreshShowsTheFolderState()
        {
            using (ReferenceStyleForm form = Checked(Stub.Copy())) {
                Assert.Equal("CG + Scene 尚未开启", form.MainStatus.Text);
                Assert.Equal("CG 5 / 16 · Scene（Extras） 3 / 8", form.DetailStatus.Text);
                Assert.Equal("● 版本匹配", form.FooterStatus.Text);
                Assert.True(form.EnableButton.Enabled);
                Assert.False(form.DisableButton.Enabled);
            }
        }

        [Fact]
        public void EditingThePathDropsTheResult()
        {
            using (ReferenceStyleForm form = Checked(Stub.Copy())) {
                // The edit takes effect at once, with no messages pumped, and drops the earlier
                // result.
                form.PathBox.Text += "2";
                Assert.Null(form.CurrentState);
                Assert.Equal("目录已更改，请刷新状态", form.MainStatus.Text);
                Assert.False(form.EnableButton.Enabled || form.DisableButton.Enabled);
            }
        }

        [Fact]
        public void ClosingDuringEnableHidesTheWindowUntilTheWriteEnds()
        {
            string root = Stub.Copy();
            ReferenceStyleForm form = Checked(root);
            form.EnableButton.PerformClick();
            // Closing while the enable runs only hides the window; disposal waits for the write,
            // after which the file holds the full patched bytes.
            form.Close();
            Assert.False(form.Visible);
            Assert.False(form.IsDisposed);
            Until(() => form.IsDisposed);
            Assert.Equal(Stub.Resource("Patched.py"), File.ReadAllBytes(Stub.Target(root)));
        }
    }
}
