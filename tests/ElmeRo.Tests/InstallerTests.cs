/*
 * Tests installation, self-update, prerequisites, the uninstall entry, the launcher window and
 * uninstall against real processes, files and the current user's registry. Executables are written
 * as shell scripts and made runnable with chmod, and the launcher is started through mono, so the
 * tests expect a Unix-like host with those tools. Every test shares one root folder per test
 * process, which is set through the environment before Installer is first used.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ElmeRo.Tests;

public class InstallerTests
{
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\QUAVOLOR";
    /// <summary>
    /// The process id keeps separate test runs from sharing a root.
    /// </summary>
    private static readonly string TestRoot = Path.Combine(Path.GetTempPath(), "elmero-root-" + Process.GetCurrentProcess().Id);

    // Installer reads QUAVOLOR_ROOT once, so it is set before the first use.
    static InstallerTests() => Environment.SetEnvironmentVariable("QUAVOLOR_ROOT", TestRoot);

    private static void Chmod(string path) => Run("chmod", $"+x \"{path}\"");

    private static bool WaitFor(Func<bool> condition)
    {
        // Checks up to 100 times with 100 ms sleeps in between, so a condition gets about ten
        // seconds before the wait fails.
        for (var i = 0; i < 100; i++, Thread.Sleep(100))
            if (condition()) return true;
        return false;
    }

    /// Forms get a thread of their own, as under Main.
    private static void OnUiThread(Action action)
    {
        Exception? error = null;
        // Exceptions are caught on the worker thread and rethrown after Join, so the test fails
        // with them. Because this is a background thread, a window that never closes cannot keep
        // the test process alive.
        var thread = new Thread(() => { try { action(); } catch (Exception e) { error = e; } }) { IsBackground = true };
        // Windows Forms needs a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(thread.Join(TimeSpan.FromSeconds(60)), "the window did not finish");
        if (error is not null) throw error;
    }

    private static int Run(string program, string arguments)
    {
        using var process = Process.Start(program, arguments)!;
        process.WaitForExit();
        return process.ExitCode;
    }

    [Fact]
    public void First_start_installs_the_exe_into_root_and_starts_the_installed_copy()
    {
        var root = UpdaterTests.NewDir();
        var exe = typeof(Installer).Assembly.Location;
        // The variable is set only for the child process, so it installs into a fresh folder
        // rather than the test root.
        var start = new ProcessStartInfo("mono", $"\"{exe}\"") { UseShellExecute = false };
        start.EnvironmentVariables["QUAVOLOR_ROOT"] = root;

        Process.Start(start)!.WaitForExit();

        Assert.Equal(File.ReadAllBytes(exe), File.ReadAllBytes(Path.Combine(root, "ElmeRo.exe")));
        Assert.True(Directory.Exists(Path.Combine(root, "Game")));
        // The installed copy opens its window; it is found by its path and ended.
        Assert.True(WaitFor(() => Run("pkill", $"-f {root}/ElmeRo.exe") == 0));
    }

    [Fact]
    public void Update_address_is_taken_from_the_file_only_when_it_holds_an_absolute_uri()
    {
        Directory.CreateDirectory(Installer.Root);
        var file = Path.Combine(Installer.Root, "update-url.txt");
        File.WriteAllText(file, " http://localhost:8765/gra/ \n");
        Assert.Equal("http://localhost:8765/gra/", Installer.UpdateUrl().AbsoluteUri);
        // A test build bakes no address, so the default host follows.
        File.WriteAllText(file, "gra/");
        Assert.Equal("https://game-updates.example/gra/", Installer.UpdateUrl().AbsoluteUri);
        File.Delete(file);
    }

    [Fact]
    public void Prerequisites_run_once()
    {
        Directory.CreateDirectory(Installer.Root);
        // Removing the marker first keeps an earlier run from turning the first call into a no-op.
        File.Delete(Path.Combine(Installer.Root, ".prereqs"));
        var game = UpdaterTests.NewDir();
        var setup = Path.Combine(game, "Redist", "setup.exe");
        // The script appends its arguments to setup.exe.runs, so one line in that file means one
        // run, made with the silent-install arguments named in the assertion.
        UpdaterTests.Write(game, "Redist/setup.exe", "#!/bin/sh\necho \"$@\" >> \"$0.runs\"\n"u8.ToArray());
        Chmod(setup);
        var installed = new Manifest { Prereqs = "Redist/setup.exe" };

        Installer.RunPrereqsOnce(installed, game);
        Installer.RunPrereqsOnce(installed, game);

        Assert.Equal(["/quiet /norestart"], File.ReadAllLines(setup + ".runs"));
    }

    [Fact]
    public void New_launcher_takes_the_old_ones_place_and_the_old_one_is_cleaned_up()
    {
        Directory.CreateDirectory(Installer.Root);
        File.WriteAllText(Installer.LauncherPath, "old");
        var fresh = Path.Combine(Installer.Root, "ElmeRo.new.exe");
        // $0 is the path the script was started from, so the marker appearing next to LauncherPath
        // proves that the new file was moved into place before it was started.
        File.WriteAllText(fresh, "#!/bin/sh\ntouch \"$0.started\"\n");
        Chmod(fresh);

        Installer.SwapInLauncher(fresh);

        Assert.Equal("old", File.ReadAllText(Installer.LauncherPath + ".old"));
        Assert.True(WaitFor(() => File.Exists(Installer.LauncherPath + ".started")));
        Installer.CleanupOldLauncher();
        Assert.False(File.Exists(Installer.LauncherPath + ".old"));
    }

    [Fact]
    public void Installed_version_and_size_go_into_the_uninstall_entry()
    {
        // Outside a test root only; a domain of its own reads QUAVOLOR_ROOT anew.
        var domain = AppDomain.CreateDomain("registry", null, AppDomain.CurrentDomain.SetupInformation);
        try { domain.DoCallBack(RecordOutsideTestRoot); }
        finally { AppDomain.Unload(domain); }

        using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey)!)
        {
            Assert.Equal("3.1.0", key.GetValue("DisplayVersion"));
            // EstimatedSize is in kilobytes: 3,221,225,472 bytes / 1024 = 3,145,728.
            Assert.Equal(3_145_728, key.GetValue("EstimatedSize"));
        }
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey);
    }

    private static void RecordOutsideTestRoot()
    {
        // The environment belongs to the process, not the domain, so the test root is put back in
        // finally for the other tests.
        Environment.SetEnvironmentVariable("QUAVOLOR_ROOT", null);
        try { Record(); }
        finally { Environment.SetEnvironmentVariable("QUAVOLOR_ROOT", TestRoot); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Record() =>
        Installer.RecordVersion(new Manifest { Version = "3.1.0", Files = [new FileEntry { Size = 3_221_225_472 }] });

    [Fact]
    public void Window_installs_the_game_and_Graj_starts_it_in_the_game_folder()
    {
        var published = UpdaterTests.NewDir();
        // The script writes its working directory to a file named played, which lands in that
        // directory; the last assertion compares that text with GameDir.
        UpdaterTests.Write(published, "Quavolor.exe", "#!/bin/sh\npwd > played\n"u8.ToArray());
        using var site = UpdaterTests.Serve(published, "2.0.0");
        Directory.CreateDirectory(Installer.Root);
        File.WriteAllText(Path.Combine(Installer.Root, "update-url.txt"), site.Url.AbsoluteUri);

        OnUiThread(() =>
        {
            using var form = new LauncherForm();
            // The buttons sit inside the FlowLayoutPanel, so the search goes one level into each
            // top-level control.
            var play = form.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).Single(c => c.Text == "Graj");
            using var timer = new System.Windows.Forms.Timer { Interval = 100, Enabled = true };
            timer.Tick += (_, _) =>
            {
                // The play button is enabled only after a successful update pass, so the timer
                // waits for that.
                if (!play.Enabled) return;
                timer.Stop();
                // Downloaded files carry no run bit; a Windows exe needs none.
                Chmod(Path.Combine(Installer.GameDir, "Quavolor.exe"));
                ((Button)play).PerformClick();
            };
            // Returns once Play closes the form after starting the game.
            Application.Run(form);
        });

        Assert.True(WaitFor(() => File.Exists(Path.Combine(Installer.GameDir, "played"))));
        Assert.Equal(Installer.GameDir, File.ReadAllText(Path.Combine(Installer.GameDir, "played")).Trim());
    }

    [Fact]
    public void Uninstall_after_confirmation_removes_root_and_leaves_the_real_entry_under_a_test_root()
    {
        Directory.CreateDirectory(Installer.GameDir);
        Registry.CurrentUser.CreateSubKey(UninstallKey)!.Dispose();
        var path = Environment.GetEnvironmentVariable("PATH");
        // This folder lies five levels up from the test binaries; putting it first on PATH lets
        // programs found there run ahead of the system ones while Uninstall runs.
        var stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
        try
        {
            OnUiThread(() =>
            {
                // Enter on the dialog picks its first button, "Odinstaluj".
                using var timer = new System.Windows.Forms.Timer { Interval = 200, Enabled = true };
                // Uninstall shows its dialog modally and blocks, so a timer clicks the accept
                // button of the newest open form, which is what Enter would do.
                timer.Tick += (_, _) => Application.OpenForms.Cast<Form>().LastOrDefault()?.AcceptButton?.PerformClick();
                Installer.Uninstall();
            });
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }

        Assert.True(WaitFor(() => !Directory.Exists(Installer.Root)));
        // Only the test root goes; the entry of a real installation stays.
        using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey)) Assert.NotNull(key);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey);
    }
}
