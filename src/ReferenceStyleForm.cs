/*
 * Builds a fixed-size dark window that checks a chosen game directory and turns the CG and Scene
 * setting on or off through Core. Every action takes the same path: ShowBusy locks the controls,
 * the Core call runs on a worker thread through Task.Run, and ShowInspection renders the returned
 * Inspection and re-enables what that state allows. The Busy flag keeps a second action from
 * starting, and the generation counter lets a finishing task tell whether its result is stale. A
 * close during an Apply is put off: the window hides and closes itself once the write returns.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TheSessionFullCG
{
    public sealed class ReferenceStyleForm : Form
    {
        /// <summary>
        /// Palette shared by the static styling helpers; SetPrimary and SetDark pick from it, so
        /// every button state comes from these values rather than from per-control settings.
        /// </summary>
        private static readonly Color Background = Color.FromArgb(14, 20, 26);
        private static readonly Color PanelColor = Color.FromArgb(27, 34, 40);
        private static readonly Color InputColor = Color.FromArgb(17, 24, 30);
        private static readonly Color TextColor = Color.FromArgb(244, 247, 250);
        private static readonly Color MutedColor = Color.FromArgb(157, 174, 189);
        private static readonly Color AccentColor = Color.FromArgb(30, 159, 241);
        private static readonly Color AccentHover = Color.FromArgb(47, 174, 248);
        private static readonly Color BorderColor = Color.FromArgb(82, 94, 104);
        private static readonly Color BadgeColor = Color.FromArgb(20, 51, 70);
        private static readonly Color GreenColor = Color.FromArgb(77, 220, 132);
        private static readonly Color RedColor = Color.FromArgb(255, 86, 78);
        private static readonly Color DisabledText = Color.FromArgb(83, 94, 104);
        private static readonly Color DarkHover = Color.FromArgb(35, 45, 53);
        /// <summary>
        /// Does all file work; the form only calls Inspect and Apply on it, always inside Task.Run
        /// so the UI thread stays responsive.
        /// </summary>
        private readonly Core core;
        public readonly TextBox PathBox;
        public readonly Label MainStatus;
        public readonly Label DetailStatus;
        public readonly Label FooterStatus;
        public readonly Label CopyrightLabel;
        public readonly Button EnableButton;
        public readonly Button DisableButton;
        public readonly Button RefreshButton;
        public readonly Button BrowseButton;
        public readonly Panel StatusBar;
        public readonly PictureBox GameIcon;
        /// <summary>
        /// Set once the form starts closing; RefreshAsync and ApplyAsync then refuse to start and
        /// drop any result that arrives afterwards.
        /// </summary>
        private bool closing;
        /// <summary>
        /// True only while Core.Apply is running; FormClosing checks it to postpone closing so the
        /// window is not torn down in the middle of a write.
        /// </summary>
        private bool operationInFlight;
        /// <summary>
        /// Records a close that was postponed because operationInFlight was set; ApplyAsync calls
        /// Close again when it sees this.
        /// </summary>
        private bool closeRequested;
        /// <summary>
        /// Incremented by each refresh, each apply and by FormClosing. A task captures its value at
        /// start and shows its result only if it still matches, e.g. a refresh started at 4 is
        /// dropped if closing pushed the counter to 5.
        /// </summary>
        private int generation;
        /// <summary>
        /// Null until the first inspection and again after the path text is edited, so it only
        /// describes the directory last checked.
        /// </summary>
        public Inspection CurrentState { get; private set; }
        /// <summary>
        /// Set by ShowBusy and cleared by ShowInspection; it is the guard that stops a second
        /// refresh or apply from overlapping the first.
        /// </summary>
        public bool Busy { get; private set; }

        public ReferenceStyleForm()
        {
            core = new Core();
            // Scaling is off because every control is placed at fixed pixel coordinates; the
            // minimum and maximum sizes pinned to Size below keep the window from being resized.
            AutoScaleMode = AutoScaleMode.None;
            Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Regular);
            Text = "The Session · 全 CG 修改器";
            ClientSize = new Size(780, 488);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Background;
            ForeColor = TextColor;
            MinimumSize = Size;
            MaximumSize = Size;
            // Reuses the executable's own icon for the window, and a bitmap of it for GameIcon
            // below.
            Icon = Icon.ExtractAssociatedIcon(typeof(ReferenceStyleForm).Assembly.Location);
            Panel top = new Panel
            {
                Name = "TopLine",
                BackColor = AccentColor,
                Dock = DockStyle.Top,
                Height = 3,
            };
            Controls.Add(top);
            // The bitmap created for this picture box belongs to the form and is released in
            // Dispose.
            GameIcon = new PictureBox
            {
                Name = "GameIcon",
                Location = new Point(34, 37),
                Size = new Size(48, 48),
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = Icon.ToBitmap(),
            };
            Controls.Add(GameIcon);

            Label title = Label("Title", "The Session", 105, 46, 460, 40, new Font("Microsoft YaHei UI", 16f, FontStyle.Bold), TextColor);
            title.TextAlign = ContentAlignment.BottomLeft;
            Controls.Add(title);
            Label badge = Label("BuildBadge", "STEAM BUILD 23911781", 584, 37, 158, 30, new Font("Segoe UI", 8.5f, FontStyle.Bold), Color.FromArgb(15, 177, 255));
            badge.BackColor = BadgeColor;
            badge.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(badge);

            BorderPanel directory = Panel("DirectoryPanel", 34, 103, 708, 92, PanelColor);
            Controls.Add(directory);
            directory.Controls.Add(Label("DirectoryLabel", "游戏目录", 19, 12, 120, 22, new Font("Microsoft YaHei UI", 9f), MutedColor));
            BorderPanel inputBorder = Panel("InputBorder", 19, 44, 566, 25, InputColor);
            directory.Controls.Add(inputBorder);
            // The path box sits borderless inside inputBorder at a 3-pixel inset, so the panel
            // draws the visible frame.
            PathBox = new TextBox
            {
                Name = "PathBox",
                Location = new Point(3, 3),
                AutoSize = false,
                Size = new Size(558, 19),
                Font = new Font("Segoe UI", 9f),
                BorderStyle = BorderStyle.None,
                BackColor = InputColor,
                ForeColor = TextColor,
                Text = Core.DefaultDirectory,
            };
            inputBorder.Controls.Add(PathBox);
            BrowseButton = Button("BrowseButton", "浏览目录", 599, 41, 89, 33, 9f);
            directory.Controls.Add(BrowseButton);

            BorderPanel status = Panel("StatusPanel", 34, 210, 708, 101, PanelColor);
            Controls.Add(status);
            // Thin strip at the left edge of the status panel; ShowInspection colors it to signal
            // the state.
            StatusBar = new Panel
            {
                Name = "StatusBar",
                Location = Point.Empty,
                Size = new Size(5, 101),
                BackColor = AccentColor,
            };
            status.Controls.Add(StatusBar);
            status.Controls.Add(Label("StatusTitle", "当前状态", 24, 13, 120, 20, new Font("Microsoft YaHei UI", 8.5f), MutedColor));
            MainStatus = Label("MainStatus", "正在检查游戏文件…", 24, 35, 660, 28, new Font("Microsoft YaHei UI", 12f, FontStyle.Bold), TextColor);
            status.Controls.Add(MainStatus);
            DetailStatus = Label("DetailStatus", "CG — / 16 · Scene（Extras） — / 8", 24, 69, 660, 21, new Font("Microsoft YaHei UI", 8.5f), MutedColor);
            status.Controls.Add(DetailStatus);

            EnableButton = Button("EnableButton", "一键开启 CG + Scene", 34, 333, 260, 60, 10.5f);
            DisableButton = Button("DisableButton", "一键关闭 CG + Scene", 309, 333, 260, 60, 10.5f);
            RefreshButton = Button("RefreshButton", "刷新状态", 584, 333, 158, 60, 10f);
            Controls.AddRange(new Control[] { EnableButton, DisableButton, RefreshButton });
            Label info = Label("FooterInfo", "Steam AppID 4133970 · Ren’Py 8.5.2", 38, 426, 490, 22, new Font("Microsoft YaHei UI", 8.5f), MutedColor);
            info.TextAlign = ContentAlignment.MiddleLeft;
            Controls.Add(info);
            FooterStatus = Label("FooterStatus", "● 检查中", 620, 426, 116, 22, new Font("Segoe UI", 8.5f, FontStyle.Bold), MutedColor);
            FooterStatus.TextAlign = ContentAlignment.MiddleRight;
            Controls.Add(FooterStatus);
            CopyrightLabel = Label("Copyright", "Copyright © 2026 modmaker.example. All rights reserved.", 304, 459, 442, 18, new Font("Segoe UI", 8f, FontStyle.Regular), MutedColor);
            CopyrightLabel.TextAlign = ContentAlignment.MiddleRight;
            CopyrightLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            CopyrightLabel.UseMnemonic = false;
            CopyrightLabel.TabStop = false;
            Controls.Add(CopyrightLabel);

            // Enable and Disable stay disabled until an inspection decides which one applies.
            SetPrimary(EnableButton, false);
            SetDark(DisableButton, false);
            SetDark(RefreshButton, true);
            SetDark(BrowseButton, true);
            Shown += async delegate
            {
                // Clearing the active control stops the path box from taking focus with its text
                // selected when the window first appears.
                ActiveControl = null;
                PathBox.SelectionLength = 0;
                // Initial check of the default directory.
                await RefreshAsync();
            };
            PathBox.KeyDown += async (sender, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    // Suppressing the key press keeps Enter from producing a beep or a character
                    // in the single-line box.
                    e.SuppressKeyPress = true;
                    await RefreshAsync();
                }
            };
            // Any edit invalidates the last inspection, so both action buttons are disabled until
            // the user refreshes. The Busy check ignores changes made while an action runs.
            PathBox.TextChanged += delegate
            {
                if (Busy) return;
                CurrentState = null;
                SetPrimary(EnableButton, false);
                SetDark(DisableButton, false);
                MainStatus.Text = "目录已更改，请刷新状态";
                MainStatus.ForeColor = TextColor;
                DetailStatus.Text = "CG — / 16 · Scene（Extras） — / 8";
                StatusBar.BackColor = AccentColor;
                FooterStatus.Text = "● 待检查";
                FooterStatus.ForeColor = MutedColor;
            };
            RefreshButton.Click += async delegate { await RefreshAsync(); };
            EnableButton.Click += async delegate { await ApplyAsync(true); };
            DisableButton.Click += async delegate { await ApplyAsync(false); };
            BrowseButton.Click += async delegate
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                {
                    dialog.Description = "选择 The Session 游戏目录";
                    dialog.SelectedPath = PathBox.Text;
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        // Setting the text also fires TextChanged, which resets the display before
                        // RefreshAsync checks the new directory.
                        PathBox.Text = dialog.SelectedPath;
                        await RefreshAsync();
                    }
                }
            };
            // Closing increments generation so any pending result is discarded. If an apply is
            // running, the close is cancelled and the window is only hidden; ApplyAsync closes it
            // again after Core.Apply returns. A refresh is not held back this way, so the form
            // closes and the refresh result is dropped.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                closing = true;
                generation++;
                if (operationInFlight)
                {
                    e.Cancel = true;
                    closeRequested = true;
                    Hide();
                }
            };
        }

        /// <summary>
        /// Factory for fixed-size transparent labels, so they blend with whichever panel holds
        /// them.
        /// </summary>
        private static Label Label(string name, string text, int x, int y, int w, int h, Font font, Color color)
        {
            return new Label
            {
                Name = name,
                Text = text,
                Location = new Point(x, y),
                Size = new Size(w, h),
                Font = font,
                ForeColor = color,
                BackColor = Color.Transparent,
                AutoSize = false,
            };
        }

        /// <summary>
        /// Factory for bordered panels that all use the shared border color.
        /// </summary>
        private static BorderPanel Panel(string name, int x, int y, int w, int h, Color back)
        {
            return new BorderPanel
            {
                Name = name,
                Location = new Point(x, y),
                Size = new Size(w, h),
                BackColor = back,
                BorderColor = BorderColor,
            };
        }

        /// <summary>
        /// Creates a StyledButton with flat styling and starts it as an enabled dark button; the
        /// constructor restyles some of them afterwards.
        /// </summary>
        private static Button Button(string name, string text, int x, int y, int w, int h, float size)
        {
            StyledButton button = new StyledButton
            {
                Name = name,
                Text = text,
                Location = new Point(x, y),
                Size = new Size(w, h),
                Font = new Font("Microsoft YaHei UI", size, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false,
                Cursor = Cursors.Hand,
            };
            SetDark(button, true);
            return button;
        }

        /// <summary>
        /// Styles the main action button. When disabled it blends into the panel, gets a 1-pixel
        /// border and uses the panel color for hover and press, so it gives no mouse feedback.
        /// </summary>
        public static void SetPrimary(Button b, bool enabled)
        {
            b.Enabled = enabled;
            b.BackColor = enabled ? AccentColor : PanelColor;
            b.ForeColor = enabled ? Color.FromArgb(3, 16, 25) : DisabledText;
            b.FlatAppearance.BorderSize = enabled ? 0 : 1;
            b.FlatAppearance.BorderColor = BorderColor;
            b.FlatAppearance.MouseOverBackColor = enabled ? AccentHover : PanelColor;
            b.FlatAppearance.MouseDownBackColor = enabled ? AccentHover : PanelColor;
            b.Cursor = enabled ? Cursors.Hand : Cursors.Default;
        }

        /// <summary>
        /// Secondary style: the background stays the panel color in both states, and only the text
        /// color, hover colors and cursor change with enabled.
        /// </summary>
        public static void SetDark(Button b, bool enabled)
        {
            b.Enabled = enabled;
            b.BackColor = PanelColor;
            b.ForeColor = enabled ? TextColor : DisabledText;
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.BorderColor = BorderColor;
            b.FlatAppearance.MouseOverBackColor = enabled ? DarkHover : PanelColor;
            b.FlatAppearance.MouseDownBackColor = enabled ? DarkHover : PanelColor;
            b.Cursor = enabled ? Cursors.Hand : Cursors.Default;
        }

        /// <summary>
        /// Renders an inspection and ends the busy state. Red means the directory is not supported
        /// or the game is running, green means the change is on, and blue means it is off. For
        /// example, Supported with Running false and Enabled true gives green, enables Disable, and
        /// disables Enable unless NeedsUpgrade is set.
        /// </summary>
        public void ShowInspection(Inspection s)
        {
            CurrentState = s;
            Busy = false;
            MainStatus.Text = s.Message;
            DetailStatus.Text = s.Detail;
            Color statusColor = !s.Supported || s.Running ? RedColor : s.Enabled ? GreenColor : AccentColor;
            StatusBar.BackColor = statusColor;
            MainStatus.ForeColor = (!s.Supported || s.Running || s.Enabled) ? statusColor : TextColor;
            // The footer only tells apart an error, a running game and a match; on versus off is
            // shown by the status bar and the main text.
            FooterStatus.Text = !s.Supported ? "● 检查异常" : s.Running ? "● 游戏运行中" : "● 版本匹配";
            FooterStatus.ForeColor = (!s.Supported || s.Running) ? RedColor : GreenColor;
            // Enable stays available for an already-enabled state when NeedsUpgrade is set.
            SetPrimary(EnableButton, s.Supported && !s.Running && (!s.Enabled || s.NeedsUpgrade));
            SetDark(DisableButton, s.Supported && !s.Running && s.Enabled);
            SetDark(RefreshButton, true);
            SetDark(BrowseButton, true);
            PathBox.ReadOnly = false;
        }

        /// <summary>
        /// Locks every button and makes the path read-only, so the directory cannot change under
        /// the running task; only ShowInspection undoes this.
        /// </summary>
        public void ShowBusy(string text)
        {
            Busy = true;
            MainStatus.Text = text;
            MainStatus.ForeColor = TextColor;
            StatusBar.BackColor = AccentColor;
            FooterStatus.Text = "● 处理中";
            FooterStatus.ForeColor = MutedColor;
            SetPrimary(EnableButton, false);
            SetDark(DisableButton, false);
            SetDark(RefreshButton, false);
            SetDark(BrowseButton, false);
            PathBox.ReadOnly = true;
        }

        /// <summary>
        /// The path is read before the worker starts, because WinForms controls may only be touched
        /// on the UI thread. The result is shown only if the form is not closing and no later
        /// operation has bumped generation.
        /// </summary>
        public async Task RefreshAsync()
        {
            if (Busy || closing) return;
            string root = PathBox.Text;
            int myGeneration = ++generation;
            ShowBusy("正在检查游戏文件…");
            Inspection s = await Task.Run(() => core.Inspect(root, null, null));
            if (closing || myGeneration != generation) return;
            ShowInspection(s);
        }

        /// <summary>
        /// Follows the same pattern as RefreshAsync, with operationInFlight held for the duration
        /// of Core.Apply so that a close waits for it.
        /// </summary>
        private async Task ApplyAsync(bool enable)
        {
            if (Busy || closing) return;
            string root = PathBox.Text;
            int myGeneration = ++generation;
            operationInFlight = true;
            ShowBusy(enable ? "正在开启 CG + Scene…" : "正在关闭 CG + Scene…");
            string error = null;
            Inspection final = null;
            try
            {
                // An exception from Apply is caught and turned into its message for the warning
                // box.
                final = await Task.Run(() => core.Apply(root, enable, null, null));
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            // Cleared before honouring a deferred close, so FormClosing does not cancel the second
            // Close again.
            operationInFlight = false;
            if (closeRequested)
            {
                Close();
                return;
            }
            if (error != null)
            {
                // A failed Apply returns no result, so the directory is inspected again to show
                // what state the files are actually in.
                final = await Task.Run(() => core.Inspect(root, null, null));
            }
            if (closing || myGeneration != generation) return;
            ShowInspection(final);
            // The message box appears only after the display is updated; it shows the error text
            // with a warning icon, or else a success message.
            MessageBox.Show(this, error ?? (enable ? "CG + Scene 已开启。" : "CG + Scene 已关闭。"), Text, MessageBoxButtons.OK, error == null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Releases the bitmap made from the icon for GameIcon before the base class disposes the
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && GameIcon != null && GameIcon.Image != null)
            {
                GameIcon.Image.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
