/*
 * Builds the launcher window in code, fills it from the saved state at once, and starts
 * Updater.Run on a background thread when the window is first shown. Updater events arrive off the
 * UI thread and are passed to the window through BeginInvoke. Done sets the done flag, so Play is
 * enabled only after the run finishes and a game is installed. Choosing PC or VR writes the mode
 * straight back to the saved state, and closing the window sets Updater.Cancel.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace GoreLauncher
{
    // Окно лаунчера: показывает, что делает Updater, даёт выбрать режим и запустить игру.
    public class MainForm : Form
    {
        private readonly Updater updater = new Updater();
        private readonly Label status = new Label { Dock = DockStyle.Top, Height = 36 };
        private readonly ProgressBar bar = new ProgressBar { Dock = DockStyle.Top };
        private readonly Label amount = new Label { Dock = DockStyle.Top };
        private readonly TextBox notes = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        private readonly RadioButton pc = new RadioButton { Text = "PC", AutoSize = true };
        private readonly RadioButton vr = new RadioButton { Text = "VR", AutoSize = true };
        private readonly Button play = new Button { Text = "Play", Enabled = false };
        private readonly LinkLabel discord = new LinkLabel { Text = "Discord", AutoSize = true };
        private bool done;

        public MainForm()
        {
            Text = "Gore Extraction Launcher v" + Updater.AppVersion;
            ClientSize = new Size(520, 400);
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36 };
            bottom.Controls.AddRange(new Control[] { pc, vr, play, discord });
            // Docking runs from the last added control to the first. So bottom and status dock
            // first, bar and amount stack below status, and notes, added first, fills whatever
            // space is left.
            Controls.AddRange(new Control[] { notes, amount, bar, status, bottom });

            // Сохранённое — сразу, до ответа сервера
            pc.Checked = updater.State.Mode == "pc";
            vr.Checked = updater.State.Mode == "vr";
            ShowState();

            // These handlers are attached after the saved mode is restored above, so restoring it
            // does not trigger another save.
            pc.CheckedChanged += (s, e) => { if (pc.Checked) SetMode("pc"); };
            vr.CheckedChanged += (s, e) => { if (vr.Checked) SetMode("vr"); };
            play.Click += (s, e) => updater.Launch();
            discord.LinkClicked += (s, e) => OpenLink(updater.State.Discord);

            // События приходят из фонового потока — передаём их окну
            updater.Status += t => Ui(() => { status.ForeColor = SystemColors.ControlText; status.Text = t; });
            updater.Error += t => Ui(() => { status.ForeColor = Color.Firebrick; status.Text = t; });
            updater.Progress += (got, total, rate) => Ui(() => ShowProgress(got, total, rate));
            updater.Done += () => Ui(() => { done = true; ShowState(); });
            updater.Restarting += () => Ui(Close);
            Shown += (s, e) => new Thread(updater.Run) { IsBackground = true }.Start();
            FormClosing += (s, e) => updater.Cancel = true;
        }

        private void Ui(Action a)
        {
            // Events that arrive after closing are dropped instead of surfacing as exceptions on
            // the updater thread.
            try { BeginInvoke(a); } catch { /* окно уже закрыто */ }
        }

        // Ссылку открывает Windows; Mono так не умеет — отдаём её xdg-open
        private static void OpenLink(string url)
        {
            try { Process.Start(url); }
            catch (Win32Exception) { Process.Start("xdg-open", url); }
        }

        private void SetMode(string mode)
        {
            updater.State.Mode = mode;
            updater.SaveState();
        }

        private void ShowState()
        {
            notes.Lines = (updater.State.Notes ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            discord.Visible = !string.IsNullOrEmpty(updater.State.Discord);
            // Play stays disabled until Updater has raised Done, even if a game from an earlier
            // run is already on disk.
            play.Enabled = done && updater.Installed;
        }

        // Скачивание: мегабайты и скорость; установка: файлы (скорость 0); (0, 0, 0) — пусто.
        private void ShowProgress(long got, long total, double rate)
        {
            // Example: got 30 MB of a 120 MB total gives 25. Min caps the bar at 100 if got passes
            // total, and a total of 0 leaves the bar empty.
            bar.Value = total > 0 ? (int)Math.Min(100, got * 100 / total) : 0;
            const double MB = 1024 * 1024;
            // With a rate of 0 the raw counts are shown, for example "12 of 40".
            amount.Text = total <= 0 ? ""
                : rate > 0 ? string.Format("{0:0.0} of {1:0.0} MB, {2:0.0} MB/s", got / MB, total / MB, rate / MB)
                : got + " of " + total;
        }
    }
}
