using System;
using System.Diagnostics;
using System.Linq;
using Microsoft.Win32;
using System.IO;

namespace ElmeRo;

public static class Installer
{
    // Nadpisywane przez QUAVOLOR_ROOT, żeby cały cykl dawało się przejść
    // poza prawdziwym folderem użytkownika.
    private static readonly string? TestRoot = Environment.GetEnvironmentVariable("QUAVOLOR_ROOT");
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\QUAVOLOR";

    public static string Root =>
        !string.IsNullOrEmpty(TestRoot)
            ? Path.GetFullPath(TestRoot)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                           "Programs", "QUAVOLOR");

    public static string LauncherPath => Path.Combine(Root, "ElmeRo.exe");
    public static string GameDir => Path.Combine(Root, "Game");
    private static string PrereqsDone => Path.Combine(Root, ".prereqs");
    private static string DesktopLink =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "QUAVOLOR.lnk");
    private static string MenuLink =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "QUAVOLOR.lnk");

    /// <summary>
    /// Compared case-insensitively because Windows paths are.
    /// </summary>
    public static bool IsInstalledCopy =>
        string.Equals(Path.GetFullPath(Environment.ProcessPath ?? ""),
                      Path.GetFullPath(LauncherPath), StringComparison.OrdinalIgnoreCase);

    /// Adres update.json. Najpierw plik update-url.txt w Root, potem metadana
    /// zapiekana w tym exe, a jeśli i jej nie ma - domyślny host.
    public static Uri UpdateUrl()
    {
        var overridePath = Path.Combine(Root, "update-url.txt");
        // The override file wins only if it parses as an absolute URI; otherwise the lookup
        // quietly falls through to the baked value.
        if (File.Exists(overridePath) && Uri.TryCreate(File.ReadAllText(overridePath).Trim(), UriKind.Absolute, out var url))
            return url;
        var baked = typeof(Installer).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
            .Cast<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "UpdateUrl")
            ?.Value;
        return new Uri(string.IsNullOrWhiteSpace(baked) ? "https://game-updates.example/gra/" : baked);
    }

    public static void InstallSelf()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(GameDir);
        File.Copy(Environment.ProcessPath!, LauncherPath, overwrite: true);

        // Under a test root only files are written, so the real desktop, Start menu and uninstall
        // list stay untouched.
        if (!string.IsNullOrEmpty(TestRoot)) return;

        CreateShortcut(DesktopLink);
        CreateShortcut(MenuLink);
        using var k = Registry.CurrentUser.CreateSubKey(UninstallKey);
        k.SetValue("DisplayName", "QUAVOLOR");
        // ",0" selects the first icon resource in the exe.
        k.SetValue("DisplayIcon", LauncherPath + ",0");
        k.SetValue("Publisher", "QUAVOLOR");
        k.SetValue("InstallLocation", Root);
        // Quoted so a Root containing spaces still parses.
        k.SetValue("UninstallString", $"\"{LauncherPath}\" --uninstall");
        k.SetValue("NoModify", 1, RegistryValueKind.DWord);
        k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    public static void RecordVersion(Manifest installed)
    {
        if (!string.IsNullOrEmpty(TestRoot)) return;
        using var k = Registry.CurrentUser.CreateSubKey(UninstallKey);
        k.SetValue("DisplayVersion", installed.Version);
        // EstimatedSize is in kilobytes, clamped to fit a DWORD-sized int; 3,221,225,472 bytes
        // gives 3,145,728.
        k.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, installed.TotalSize() / 1024), RegistryValueKind.DWord);
    }

    private static void CreateShortcut(string link)
    {
        try
        {
            // WScript.Shell przez dynamic - 40 linii interop na dwa .lnk nie jest
            // tego warte. Exception -> brak skrotu, zadnego dialogu.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            dynamic sc = shell.CreateShortcut(link);
            sc.TargetPath = LauncherPath;
            sc.WorkingDirectory = Root;
            sc.IconLocation = LauncherPath + ",0";
            sc.Description = "QUAVOLOR";
            sc.Save();
        }
        catch (Exception)
        {
        }
    }

    /// Redist z paczki odpala sie raz (.prereqs). Exit code olewamy - nie ma
    /// powodu, zeby blokowac gre kodem instalatora. Bez pliku - cicho dalej.
    public static void RunPrereqsOnce(Manifest installed, string gameDir)
    {
        if (File.Exists(PrereqsDone) || string.IsNullOrEmpty(installed.Prereqs)) return;
        // Manifest paths use forward slashes and are converted for Windows.
        var runner = Path.Combine(gameDir, installed.Prereqs.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(runner)) return;
        try
        {
            // Shell execute is needed for the elevation prompt; cancelling it raises
            // Win32Exception, so no marker is written.
            var psi = new ProcessStartInfo(runner, "/quiet /norestart") { UseShellExecute = true };
            using var p = Process.Start(psi);
            p?.WaitForExit();
            // Znacznik stawiany po probie, nie po sukcesie.
            File.WriteAllText(PrereqsDone, DateTime.UtcNow.ToString("o"));
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // UAC anulowany - sprobuje przy nastepnym starcie
        }
    }

    /// Stary -> .old, nowy na miejsce, stary go uruchamia.
    public static void SwapInLauncher(string newLauncher)
    {
        var oldPath = LauncherPath + ".old";
        // A leftover .old from an earlier swap would make File.Move throw.
        if (File.Exists(oldPath)) File.Delete(oldPath);
        // A running exe can be renamed but not overwritten, so the current launcher is moved aside
        // before the new one takes its name.
        File.Move(LauncherPath, oldPath);
        File.Move(newLauncher, LauncherPath);
        Process.Start(new ProcessStartInfo(LauncherPath) { UseShellExecute = true });
    }

    /// Tylko zwykle IO i brak uprawnien; zostawiony plik sprzata nastepny start.
    public static void CleanupOldLauncher()
    {
        try { var old = LauncherPath + ".old"; if (File.Exists(old)) File.Delete(old); }
        catch (IOException)
        {
            // wciąż zablokowany, spróbuje znów następnym startem
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// Proces liczy sie jako gra, jesli jego modul lezy pod Game\ albo nie da sie
    /// tego sprawdzic.
    private static bool IsGameExecutable(Process p)
    {
        try
        {
            // The trailing separator keeps a sibling folder such as "Game2" from matching, and an
            // unreadable module counts as the game, so uninstall stops rather than deleting files
            // still in use.
            return p.MainModule?.FileName?.StartsWith(GameDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ?? true;
        }
        catch (Exception)
        {
            return true;
        }
    }

    public static bool IsGameRunning() =>
        new[] { "Quavolor", "Quavolor-Win64-Shipping" }
            .SelectMany(Process.GetProcessesByName)
            .Any(IsGameExecutable);

    public static void Uninstall()
    {
        // Only a result of 0 continues; any other choice cancels.
        if (RkDialog.Show(null,
                "Odinstalować QUAVOLOR?",
                "Zapisane gry zostaną na komputerze.",
                "Odinstaluj", null, "Anuluj") != 0) return;

        if (IsGameRunning())
        {
            RkDialog.Show(null, "Gra jest uruchomiona", "Najpierw zamknij grę.", "OK", null, null);
            return;
        }

        // Under a test root only Root goes; the real shortcuts and uninstall entry stay, as in InstallSelf.
        if (string.IsNullOrEmpty(TestRoot))
        {
            foreach (var link in new[] { DesktopLink, MenuLink })
                if (File.Exists(link)) File.Delete(link);
            // A missing key is ignored, so an entry removed by hand does not stop the uninstall.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
        }

        // Nie można usunąć exe, którym się jedzie - cmd czeka dwie sekundy,
        // aż proces zniknie, i dopiero wtedy usuwa Root.
        Process.Start(new ProcessStartInfo("cmd.exe",
            $"/c timeout /t 2 /nobreak >nul & rmdir /s /q \"{Root}\"")
        { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
    }
}
