using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class LauncherForm : Form
{
    private readonly Label state, version;
    private readonly ProgressBar progress;
    private readonly Button play, refresh;
    private bool busy;
    private Release ready;
    private Process game;

    public LauncherForm()
    {
        Text = "Sternum Launcher";
        ClientSize = new Size(540, 300);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(23, 33, 27);
        ForeColor = Color.FromArgb(226, 211, 165);
        Font = new Font("Segoe UI", 10F);
        var title = new Label { Text = "S T E R N U M", Font = new Font("Segoe UI", 30F, FontStyle.Bold), Location = new Point(24, 22), Size = new Size(492, 66), TextAlign = ContentAlignment.MiddleCenter };
        version = new Label(); version.SetBounds(24, 95, 492, 27); version.TextAlign = ContentAlignment.MiddleCenter;
        state = new Label(); state.SetBounds(24, 129, 492, 58); state.TextAlign = ContentAlignment.MiddleCenter;
        progress = new ProgressBar(); progress.SetBounds(24, 190, 492, 16);
        play = new Button(); play.SetBounds(24, 225, 325, 46); play.Text = "PLAY"; play.Enabled = false;
        refresh = new Button(); refresh.SetBounds(361, 225, 155, 46); refresh.Text = "Check updates";
        foreach (Button button in new[] { play, refresh }) { button.FlatStyle = FlatStyle.Flat; button.BackColor = Color.FromArgb(48, 65, 53); button.ForeColor = ForeColor; }
        Controls.AddRange(new Control[] { title, version, state, progress, play, refresh });
        Shown += async (s, e) => await Check();
        refresh.Click += async (s, e) => await Check();
        play.Click += async (s, e) => await Play();
        FormClosing += (s, e) => { if (busy) { e.Cancel = true; state.Text = "Please wait for the current file operation."; } };
    }

    private void Report(string value) { if (!IsDisposed) BeginInvoke(new Action(() => state.Text = value)); }
    private void ReportProgress(int value) { if (!IsDisposed) BeginInvoke(new Action(() => progress.Value = Math.Max(0, Math.Min(100, value)))); }
    private bool Running() { return game != null && !game.HasExited; }

    private async Task Check()
    {
        if (busy || Running()) return;
        busy = true; ready = null; play.Enabled = refresh.Enabled = false; progress.Value = 0;
        try
        {
            ready = await Task.Run(() => Updater.Update(Report, ReportProgress));
            version.Text = "Release " + ready.Number;
            state.Text = ready.CleanupPending ? "Ready to play. Some old files will be cleaned up on the next check." : "Up to date. Ready to play.";
            progress.Value = 100;
        }
        catch (Exception e) { state.Text = "Update failed: " + e.Message; }
        finally { busy = false; refresh.Enabled = true; play.Enabled = ready != null; }
    }

    private async Task Play()
    {
        if (busy || ready == null || Running()) return;
        busy = true; play.Enabled = refresh.Enabled = false;
        try
        {
            Release selected = ready;
            state.Text = "Verifying installed game...";
            await Task.Run(() => {
                if (!Updater.VerifyGame(selected)) throw new InvalidDataException("Installed game verification failed. Check updates again.");
                Updater.InstallGameCertificate();
            });
            var info = new ProcessStartInfo(Updater.GamePath(selected));
            info.WorkingDirectory = Path.GetDirectoryName(info.FileName);
            info.UseShellExecute = false;
            if (!string.IsNullOrEmpty(Settings.GameHost))
            {
                info.EnvironmentVariables["FEMUR_LAUNCHER_SERVER"] = Settings.GameHost;
                info.EnvironmentVariables["FEMUR_LAUNCHER_GAME_PORT"] = Settings.GamePort.ToString(System.Globalization.CultureInfo.InvariantCulture);
                info.EnvironmentVariables["FEMUR_LAUNCHER_ACCOUNT_PORT"] = Settings.AccountPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                info.EnvironmentVariables.Remove("FEMUR_LAUNCHER_SERVER");
                info.EnvironmentVariables.Remove("FEMUR_LAUNCHER_GAME_PORT");
                info.EnvironmentVariables.Remove("FEMUR_LAUNCHER_ACCOUNT_PORT");
            }
            game?.Dispose();
            game = Process.Start(info);
            if (game == null) throw new IOException("Game did not start.");
            game.EnableRaisingEvents = true;
            game.Exited += (s, e) => { if (!IsDisposed) BeginInvoke(new Action(() => { state.Text = "Game closed. Check for updates before playing again."; ready = null; refresh.Enabled = true; play.Enabled = false; })); };
            state.Text = "Sternum is running.";
        }
        catch (Exception e) { ready = null; state.Text = "Could not start: " + e.Message; }
        finally { busy = false; refresh.Enabled = !Running(); play.Enabled = ready != null && !Running(); }
    }
}
