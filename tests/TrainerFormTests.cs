/*
 * Each test copies a stub game into a fresh temp folder, opens the trainer window on one shared UI
 * thread and drives it with Run, which performs one step for each non-busy state the window
 * reports. Assertions made inside steps are carried back to the test thread through a captured
 * exception. Dispose deletes the copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ShatteredMindsTrainer;
using Xunit;

public class TrainerFormTests : IDisposable
{
    readonly string game = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public TrainerFormTests() {
        // The stub folder is found four levels above the test output directory.
        var stub = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/ShatteredMinds"));
        foreach (var file in Directory.GetFiles(stub, "*", SearchOption.AllDirectories)) {
            // The substring keeps the path relative to the stub, including its leading separator,
            // so the tree is rebuilt under game.
            var copy = game + file.Substring(stub.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
    }

    public void Dispose() { Directory.Delete(game, true); }

    /// <summary>
    /// Mono's WinForms runs one UI thread per process, so every window of the tests shares it.
    /// </summary>
    static readonly Control Ui = StartUi();

    static Control StartUi() {
        var ready = new ManualResetEvent(false);
        Control ui = null;
        // The control is created on the new thread so that BeginInvoke has a handle bound to it;
        // Application.Run then keeps that thread's message loop going, and IsBackground lets the
        // process exit without stopping it.
        var thread = new Thread(() => { ui = new Control(); ui.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Waiting here ensures ui has been assigned before it is returned.
        ready.WaitOne();
        return ui;
    }

    /// <summary>
    /// Opens the window as Program does and, each time it leaves Busy, runs the next step; after
    /// the last one it closes. Returns the mode of every non-busy state shown.
    /// </summary>
    static Mode[] Run(string[] args, params Action<TrainerForm>[] steps) {
        var modes = new List<Mode>();
        var closed = new ManualResetEvent(false);
        Exception error = null;
        Ui.BeginInvoke((Action)delegate {
            var form = Program.CreateForm(args);
            form.FormClosed += delegate { closed.Set(); };
            form.Updated += state => {
                // Busy states are skipped, so only settled states are counted and matched to
                // steps.
                if (state.Mode == Mode.Busy) return;
                modes.Add(state.Mode);
                // The step is queued rather than run at once, so it starts only after the Updated
                // handler returns.
                form.BeginInvoke((Action)delegate {
                    // With two steps, the first settled state runs steps[0]; the second runs
                    // steps[1] and then closes because the count has reached 2. With no steps, the
                    // window closes on its first settled state.
                    try { if (modes.Count <= steps.Length) steps[modes.Count - 1](form); if (modes.Count >= steps.Length) form.Close(); }
                    catch (Exception e) { error = e; form.Close(); }
                });
            };
            form.Show();
        });
        Assert.True(closed.WaitOne(30000), "the window did not close");
        Assert.Null(error);
        return modes.ToArray();
    }

    /// <summary>
    /// Only the two switch buttons change; refresh, browse and the path box must stay usable in
    /// every state.
    /// </summary>
    static void AssertSwitchesOnly(TrainerForm form, bool enable, bool disable) {
        Assert.Equal(enable, form.EnableButton.Enabled);
        Assert.Equal(disable, form.DisableButton.Enabled);
        Assert.True(form.RefreshButton.Enabled && form.BrowseButton.Enabled && !form.PathBox.ReadOnly);
    }

    [Fact]
    public void StartsOnTheCurrentDirectoryWithoutArguments() {
        var current = Environment.CurrentDirectory;
        // The working directory is process-wide, so it is restored in finally even when the
        // assertion fails.
        Environment.CurrentDirectory = game;
        try { Assert.Equal(new[] { Mode.Off }, Run(new string[0])); }
        finally { Environment.CurrentDirectory = current; }
    }

    [Fact]
    public void CheckShowsTheCountsFromThePersistentData() {
        var modes = Run(new[] { game }, form => {
            Assert.Equal("CG 2 / 4 · Scene 1 / 3", form.DetailStatus.Text);
            AssertSwitchesOnly(form, true, false);
            File.Delete(Path.Combine(game, "game", "saves", "persistent"));
            form.RefreshButton.PerformClick();
        }, form => Assert.Equal("CG 0 / 4 · Scene 0 / 3 · 尚无存档记录", form.DetailStatus.Text));
        Assert.Equal(new[] { Mode.Off, Mode.Off }, modes);
    }

    [Fact]
    public void CheckShowsErrorsForAMissingGameAndAnotherVersion() {
        // The version is changed first, so the second check on the real path must report a
        // mismatch that shows the version found.
        File.WriteAllText(Path.Combine(game, "renpy", "vc_version.py"), "version = '8.4.1.25072401'\n");
        var modes = Run(new[] { "" }, form => {
            Assert.Equal("未找到游戏", form.MainStatus.Text);
            AssertSwitchesOnly(form, false, false);
            form.PathBox.Text = game;
            form.RefreshButton.PerformClick();
        }, form => {
            Assert.Equal("版本不匹配", form.MainStatus.Text);
            Assert.Contains("8.4.1.25072401", form.DetailStatus.Text);
            AssertSwitchesOnly(form, false, false);
        });
        Assert.Equal(new[] { Mode.Error, Mode.Error }, modes);
    }

    [Fact]
    public void CheckKeepsTheSwitchesOffWhileTheGameRuns() {
        var fake = Path.Combine(game, "ShatteredMinds");
        // The copied sleep binary runs under the game's name, so the backend sees the game as
        // running; it is killed in finally.
        File.Copy("/bin/sleep", fake);
        using (var process = Process.Start(new ProcessStartInfo(fake, "60") { UseShellExecute = false }))
            try {
                Run(new[] { game }, form => {
                    Assert.EndsWith(" · 游戏运行中", form.DetailStatus.Text);
                    AssertSwitchesOnly(form, false, false);
                });
            }
            finally { process.Kill(); }
    }

    [Fact]
    public void SwitchTurnsTheUnlockOnAndOff() {
        var script = Path.Combine(game, "game", "cg_scene_unlock.rpy");
        var modes = Run(new[] { game }, form => form.EnableButton.PerformClick(), form => {
            Assert.Equal("CG 4 / 4 · Scene 3 / 3", form.DetailStatus.Text);
            Assert.Contains("renpy.seen_image = lambda name: True", File.ReadAllText(script));
            AssertSwitchesOnly(form, false, true);
            // A fake compiled file makes sure disabling removes the .rpyc as well as the script.
            File.WriteAllText(script + "c", "compiled");
            form.DisableButton.PerformClick();
        }, form => Assert.Equal("CG 2 / 4 · Scene 1 / 3", form.DetailStatus.Text));
        Assert.Equal(new[] { Mode.Off, Mode.On, Mode.Off }, modes);
        Assert.False(File.Exists(script) || File.Exists(script + "c"));
    }
}
