/*
 * Runs one update pass when the window first shows. It fetches the remote manifest and replaces
 * the launcher itself if a newer one is published. Otherwise it plans and applies the game update,
 * records the installed version and runs the prerequisites once. The play button is enabled only
 * after a pass that succeeds, while the repair button returns after every pass and reruns it with
 * disk verification. One cancellation source, cancelled on closing, is passed to every network and
 * background step.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace ElmeRo;

/// <summary>Okno launchera: aktualizacja przy starcie, "Graj" i "Napraw".</summary>
public sealed class LauncherForm : Form
{
    private readonly Label status = new() { Dock = DockStyle.Top, Height = 48, Text = "Sprawdzanie aktualizacji..." };
    /// <summary>
    /// A maximum of 1000 gives per-mille steps; see ShowProgress.
    /// </summary>
    private readonly ProgressBar bar = new() { Dock = DockStyle.Top, Maximum = 1000 };
    private readonly Button play = new() { Text = "Graj", AutoSize = true, Enabled = false };
    private readonly Button repair = new() { Text = "Napraw", AutoSize = true, Enabled = false };
    // Zamknięcie okna przerywa aktualizację; pliki w .staging i .part zostają na następny start.
    private readonly CancellationTokenSource closing = new();

    public LauncherForm()
    {
        Text = "QUAVOLOR";
        ClientSize = new Size(480, 130);
        Padding = new Padding(12);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.AddRange([play, repair]);
        // Docked controls are laid out from the end of the collection, so the status label takes
        // the top edge, the bar sits below it and the button row stays at the bottom.
        Controls.AddRange([buttons, bar, status]);
        Shown += async (_, _) => await UpdateAsync(verifyDisk: false);
        repair.Click += async (_, _) => await UpdateAsync(verifyDisk: true);
        play.Click += (_, _) => Play();
        FormClosing += (_, _) => closing.Cancel();
    }

    private async Task UpdateAsync(bool verifyDisk)
    {
        // Both buttons stay disabled while a pass runs, so a second pass cannot start on top of
        // it.
        play.Enabled = repair.Enabled = false;
        try
        {
            var updater = new Updater(Installer.UpdateUrl(), Installer.GameDir);
            var remote = await updater.FetchRemoteAsync(closing.Token);
            if (remote.Launcher is not null && Updater.IsNewer(remote.LauncherVersion, typeof(LauncherForm).Assembly.GetName().Version?.ToString()))
            {
                status.Text = "Aktualizacja launchera...";
                // SwapInLauncher starts the downloaded launcher, so this window closes without
                // touching the game folder.
                Installer.SwapInLauncher(await updater.DownloadLauncherAsync(remote.Launcher, Installer.Root, closing.Token));
                Close();
                return;
            }
            // Planning runs off the UI thread because with verifyDisk it may read the installed
            // files; the token only keeps it from starting after the window is closing.
            var plan = await Task.Run(() => updater.MakePlan(remote, updater.LoadInstalled(), verifyDisk), closing.Token);
            if (!plan.IsEmpty)
                await updater.ApplyAsync(remote, plan, new Progress<Updater.Progress>(ShowProgress), closing.Token);
            Installer.RecordVersion(remote);
            await Task.Run(() => Installer.RunPrereqsOnce(remote, Installer.GameDir), closing.Token);
            bar.Value = bar.Maximum;
            status.Text = $"Wersja {remote.Version} gotowa.";
            play.Enabled = true;
        }
        catch (Exception e)
        {
            // Po zamknięciu okna nie ma już czego pokazywać.
            if (!closing.IsCancellationRequested) status.Text = e.Message;
        }
        repair.Enabled = true;
    }

    private void ShowProgress(Updater.Progress p)
    {
        // Example: 2,500,000 of 5,000,000 bytes gives 500. Min caps the value at 1000 if Done ever
        // exceeds Total, and a zero Total shows an empty bar.
        bar.Value = p.Total > 0 ? (int)Math.Min(bar.Maximum, p.Done * bar.Maximum / p.Total) : 0;
        status.Text = $"{p.File}: {p.Done / 1048576.0:0.0} MB z {p.Total / 1048576.0:0.0} MB";
    }

    private void Play()
    {
        try
        {
            Process.Start(new ProcessStartInfo(Path.Combine(Installer.GameDir, "Quavolor.exe"))
                { WorkingDirectory = Installer.GameDir, UseShellExecute = true });
            // On success the launcher closes; if the start fails, for example because the
            // executable is missing, the window stays open and shows the message.
            Close();
        }
        catch (Win32Exception e)
        {
            status.Text = e.Message;
        }
    }
}
