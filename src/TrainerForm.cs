/*
 * A fixed-size window that lets the user pick a game folder, shows what the backend reports about
 * it, and asks the backend to turn the CG and Scene unlock on or off. RefreshAsync and SwitchAsync
 * both show a Busy state first, then run the backend call off the UI thread and pass its
 * Inspection to Apply. Apply recolours the status area, sets which buttons are usable and raises
 * Updated. The flags working, closing, switching and closeAfterWork are shared by these methods
 * and the close handler: one operation runs at a time, results are dropped once closing starts,
 * and a close during a switch is put off until the switch ends.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ShatteredMindsTrainer
{
    public sealed class TrainerForm : Form
    {
        /// <summary>
        /// Shared palette, public so other classes can reuse it; StyleButton and Apply pick from it
        /// by enabled, primary and Mode.
        /// </summary>
        public static readonly Color Background = Color.FromArgb(14, 20, 26);
        public static readonly Color PanelColor = Color.FromArgb(27, 34, 40);
        public static readonly Color InputColor = Color.FromArgb(17, 24, 30);
        public static readonly Color TextColor = Color.FromArgb(244, 247, 250);
        public static readonly Color Muted = Color.FromArgb(157, 174, 189);
        public static readonly Color Blue = Color.FromArgb(30, 159, 241);
        public static readonly Color BlueHover = Color.FromArgb(47, 174, 248);
        public static readonly Color Border = Color.FromArgb(82, 94, 104);
        public static readonly Color Green = Color.FromArgb(77, 220, 132);
        public static readonly Color Red = Color.FromArgb(255, 86, 78);
        public static readonly Color Disabled = Color.FromArgb(83, 94, 104);
        public static readonly Color DarkHover = Color.FromArgb(35, 45, 53);

        public TextBox PathBox;
        public Button EnableButton, DisableButton, RefreshButton, BrowseButton;
        public Label MainStatus, DetailStatus, VersionStatus, CopyrightLabel;
        public Panel Stripe;
        readonly IBackend backend;
        /// <summary>
        /// working blocks a second refresh or switch while one is running. closing stops late
        /// results from being applied. switching and closeAfterWork let a close during a switch
        /// wait until the switch completes.
        /// </summary>
        bool working, closing, switching, closeAfterWork;
        /// <summary>
        /// Raised at the end of every Apply with the state that was just shown.
        /// </summary>
        public event Action<Inspection> Updated;

        public TrainerForm(IBackend backend, string initialPath)
        {
            this.backend = backend;
            // Scaling is off, so every hard-coded position and size below is in plain pixels.
            AutoScaleMode = AutoScaleMode.None;
            Font = new Font("Microsoft YaHei UI", 9F);
            Text = "Shattered Minds · 全 CG 修改器";
            BackColor = Background;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(780, 488);
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Controls.Add(new Panel { Name = "TopLine", BackColor = Blue, Dock = DockStyle.Top, Height = 3 });
            Controls.Add(new PictureBox { Name = "GameIcon", Location = new Point(34, 37), Size = new Size(48, 48), SizeMode = PictureBoxSizeMode.Zoom, Image = Icon.ToBitmap() });
            var title = Label("SHATTERED MINDS", 105, 46, 460, 40, 16F, true, TextColor);
            title.Name = "GameTitle";
            title.TextAlign = ContentAlignment.BottomLeft;
            Controls.Add(title);
            var build = Label("STEAM BUILD 25224060", 584, 37, 158, 30, 8.5F, true, Color.FromArgb(15, 177, 255));
            build.Name = "BuildBadge";
            build.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
            build.BackColor = Color.FromArgb(20, 51, 70);
            build.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(build);
            var pathPanel = Panel("DirectoryPanel", 34, 103, 708, 92, PanelColor);
            Controls.Add(pathPanel);
            pathPanel.Controls.Add(Label("游戏目录", 19, 12, 120, 22, 9F, false, Muted));
            var inputPanel = Panel("InputPanel", 19, 44, 566, 25, InputColor);
            pathPanel.Controls.Add(inputPanel);
            PathBox = new TextBox { Name = "PathBox", Location = new Point(3, 3), Size = new Size(558,19), AutoSize=false, BorderStyle=BorderStyle.None, Font = new Font("Segoe UI", 9F), BackColor = InputColor, ForeColor = TextColor, Text = initialPath };
            inputPanel.Controls.Add(PathBox);
            BrowseButton = Button("浏览目录", 599, 41, 89, 33, false);
            pathPanel.Controls.Add(BrowseButton);
            var statusPanel = Panel("StatusPanel", 34, 210, 708, 101, PanelColor);
            Controls.Add(statusPanel);
            Stripe = new Panel { Name = "StatusStripe", Location = Point.Empty, Size = new Size(5,101), BackColor = Blue };
            statusPanel.Controls.Add(Stripe);
            statusPanel.Controls.Add(Label("当前状态", 24, 13, 120, 20, 8.5F, false, Muted));
            MainStatus = Label("正在检查游戏文件…", 24, 35, 660, 28, 12F, true, TextColor);
            MainStatus.Name = "MainStatus";
            statusPanel.Controls.Add(MainStatus);
            DetailStatus = Label("", 24, 69, 660, 21, 8.5F, false, Muted);
            DetailStatus.Name = "DetailStatus";
            statusPanel.Controls.Add(DetailStatus);
            EnableButton = Button("一键开启 CG + Scene", 34, 333, 260, 60, true);
            EnableButton.Name = "EnableButton";
            Controls.Add(EnableButton);
            DisableButton = Button("一键关闭 CG + Scene", 309, 333, 260, 60, false);
            DisableButton.Name = "DisableButton";
            Controls.Add(DisableButton);
            RefreshButton = Button("刷新状态", 584, 333, 158, 60, false);
            RefreshButton.Name = "RefreshButton";
            RefreshButton.Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold);
            Controls.Add(RefreshButton);
            var info = Label("Steam AppID 2713690 · Ren’Py 8.5.3.26051504", 38, 426, 490, 22, 8.5F, false, Muted);
            info.Name = "InfoLabel";
            info.TextAlign = ContentAlignment.MiddleLeft;
            Controls.Add(info);
            VersionStatus = Label("● 正在检查", 620, 426, 116, 22, 8.5F, true, Muted);
            VersionStatus.Name = "VersionStatus";
            VersionStatus.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
            VersionStatus.TextAlign = ContentAlignment.MiddleRight;
            Controls.Add(VersionStatus);
            CopyrightLabel = Label("Copyright © 2026 trainer.example. All rights reserved.", 304, 459, 442, 18, 8F, false, Muted);
            CopyrightLabel.Name = "CopyrightLabel";
            CopyrightLabel.Font = new Font("Segoe UI", 8F, FontStyle.Regular);
            CopyrightLabel.TextAlign = ContentAlignment.MiddleRight;
            CopyrightLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            CopyrightLabel.UseMnemonic = false; CopyrightLabel.TabStop = false;
            Controls.Add(CopyrightLabel);
            // Reading Handle creates the window before the client size is set again, so Size is
            // the final outer size that the next line locks as both minimum and maximum.
            _ = Handle; ClientSize = new Size(780, 488);
            MinimumSize = Size; MaximumSize = Size;
            // All controls start disabled and the path is read-only until the first refresh
            // reports a state.
            SetButtons(false, false, false);
            // Focus and text selection are cleared so the pre-filled path is not highlighted, then
            // the first check starts.
            Shown += async delegate { ActiveControl = null; PathBox.SelectionLength = 0; await RefreshAsync(); };
            // closing is set on every close attempt, even a cancelled one, so no later result is
            // drawn. During a switch the window only hides and sets closeAfterWork; SwitchAsync
            // closes it once the backend call returns.
            FormClosing += delegate(object sender, FormClosingEventArgs e) {
                closing = true;
                if (switching) { e.Cancel = true; Hide(); closeAfterWork = true; }
            };
            BrowseButton.Click += async delegate {
                // The dialog opens at the current path, and a refresh only happens if the user
                // confirms a folder.
                using (var dialog = new FolderBrowserDialog { Description = "请选择游戏目录", SelectedPath = PathBox.Text }) {
                    if (dialog.ShowDialog(this) == DialogResult.OK) { PathBox.Text = dialog.SelectedPath; await RefreshAsync(); }
                }
            };
            // Enter rechecks the typed path; SuppressKeyPress stops the key from also reaching the
            // text box as a key press.
            PathBox.KeyDown += async delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; await RefreshAsync(); } };
            RefreshButton.Click += async delegate { await RefreshAsync(); };
            EnableButton.Click += async delegate { await SwitchAsync(true); };
            DisableButton.Click += async delegate { await SwitchAsync(false); };
        }

        /// <summary>
        /// BorderPanel always gets the shared Border colour; only name, bounds and fill vary.
        /// </summary>
        static BorderPanel Panel(string name, int x, int y, int w, int h, Color background) {
            return new BorderPanel { Name = name, Location = new Point(x, y), Size = new Size(w,h), BackColor = background, BorderColor = Border };
        }
        /// <summary>
        /// Labels have a transparent background, so the colour of the panel behind them shows
        /// through.
        /// </summary>
        static Label Label(string text, int x, int y, int w, int h, float size, bool bold, Color color) {
            return new Label { Text = text, Location = new Point(x,y), Size = new Size(w,h), Font = new Font("Microsoft YaHei UI", size, bold ? FontStyle.Bold : FontStyle.Regular), ForeColor = color, BackColor = Color.Transparent, UseMnemonic = false };
        }
        /// <summary>
        /// Every button starts styled as enabled; the constructor's SetButtons call then sets the
        /// real state.
        /// </summary>
        static Button Button(string text, int x, int y, int w, int h, bool primary) {
            var b = new TrainerButton { Text = text, Location = new Point(x,y), Size = new Size(w,h), Font = new Font("Microsoft YaHei UI", 10.5F, FontStyle.Bold), FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false };
            StyleButton(b, true, primary); return b;
        }
        /// <summary>
        /// Enabled primary buttons get a blue fill and no border; all others use the panel colour
        /// with a 1-pixel border. A disabled button hovers and presses in its own panel colour, so
        /// it gives no visual feedback.
        /// </summary>
        public static void StyleButton(Button b, bool enabled, bool primary) {
            b.Enabled = enabled;
            b.BackColor = enabled && primary ? Blue : PanelColor;
            b.ForeColor = enabled ? (primary ? Color.FromArgb(3,16,25) : TextColor) : Disabled;
            b.FlatAppearance.BorderSize = enabled && primary ? 0 : 1;
            b.FlatAppearance.BorderColor = Border;
            b.FlatAppearance.MouseOverBackColor = enabled ? (primary ? BlueHover : DarkHover) : PanelColor;
            b.FlatAppearance.MouseDownBackColor = b.FlatAppearance.MouseOverBackColor;
            b.Cursor = enabled ? Cursors.Hand : Cursors.Default;
        }
        /// <summary>
        /// others covers Refresh, Browse and whether the path can be edited, so the path can't
        /// change during an operation.
        /// </summary>
        void SetButtons(bool enable, bool disable, bool others) {
            StyleButton(EnableButton, enable, true); StyleButton(DisableButton, disable, false);
            StyleButton(RefreshButton, others, false); StyleButton(BrowseButton, others, false);
            PathBox.ReadOnly = !others;
        }
        public void Apply(Inspection state) {
            // Stripe colour: On is green, Error is red, Off and Busy are blue.
            var color = state.Mode == Mode.On ? Green : (state.Mode == Mode.Error ? Red : Blue);
            Stripe.BackColor = color; MainStatus.ForeColor = state.Mode == Mode.Off || state.Mode == Mode.Busy ? TextColor : color; MainStatus.Text = state.Message;
            // For On and Off the detail line is built from the counts, e.g. Cg 12, CgTotal 40,
            // Scenes 3, SceneTotal 10 and no Scope gives "CG 12 / 40 · Scene 3 / 10". Scope and
            // the running note are added only when present. Busy and Error show Detail instead.
            DetailStatus.Text = state.Mode == Mode.On || state.Mode == Mode.Off ? "CG " + state.Cg + " / " + state.CgTotal + " · Scene " + state.Scenes + " / " + state.SceneTotal + (string.IsNullOrEmpty(state.Scope)?"":" · "+state.Scope) + (state.Running ? " · 游戏运行中" : "") : state.Detail;
            VersionStatus.ForeColor = state.Mode == Mode.Error ? Red : (state.Mode == Mode.Busy ? Muted : Green); VersionStatus.Text = state.Mode == Mode.Error ? "● 检查失败" : (state.Mode == Mode.Busy ? "● 处理中" : "● 版本匹配");
            // Enable works only when Off and disable only when On, both only while the game is not
            // running. Refresh and Browse stay usable in every mode but Busy, so a failed check
            // can be retried.
            SetButtons(state.Mode == Mode.Off && !state.Running, state.Mode == Mode.On && !state.Running, state.Mode != Mode.Busy);
            if (Updated != null) Updated(state);
        }
        public async Task RefreshAsync() {
            // Returns at once if an operation is already running or the window is closing; the
            // caller's await then finishes with nothing done.
            if (working || closing) return;
            working = true; Apply(new Inspection { Mode = Mode.Busy, Message = "正在检查游戏文件…", Detail = "" });
            // The path is read and trimmed on the UI thread before the work moves to the thread
            // pool.
            var path = PathBox.Text.Trim();
            // The await resumes on the UI thread, so Apply can touch controls directly. An
            // exception from Inspect becomes an Error state that shows its message.
            try { var result = await Task.Run(delegate { return backend.Inspect(path); }); if (!closing) Apply(result); }
            catch (Exception ex) { if (!closing) Apply(new Inspection { Mode = Mode.Error, Message = "检查失败", Detail = ex.Message }); }
            finally { working = false; }
        }
        /// <summary>
        /// Works like RefreshAsync but calls backend.Switch and also sets switching, which makes
        /// the close handler defer closing.
        /// </summary>
        public async Task SwitchAsync(bool enable) {
            if (working || closing) return;
            working = true; switching = true; Apply(new Inspection { Mode = Mode.Busy, Message = enable ? "正在开启 CG + Scene…" : "正在关闭 CG + Scene…", Detail = "" });
            var path = PathBox.Text.Trim();
            // If Switch throws, the window shows an Error state, which enables Refresh and Browse
            // but neither switch button.
            try { var result = await Task.Run(delegate { return backend.Switch(path, enable); }); if (!closing) Apply(result); }
            catch (Exception ex) { if (!closing) Apply(new Inspection { Mode = Mode.Error, Message = "操作失败", Detail = ex.Message }); }
            finally { working = false; switching = false; if (closeAfterWork) Close(); }
        }
    }
}
