/*
 * Checks installing and uninstalling for the current user. One test runs the single-file host
 * build as a downloaded copy under mono and answers its install page with xdotool key presses.
 * Other tests fake an installed copy with files, shortcuts, an uninstall registry key and settings
 * files, then run uninstall through its dialogs. The rest test the helpers behind this: version
 * wording, path comparison, payload unpacking, shortcut files, the Apps entry values and the
 * cleanup command.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace Valnovik.Common.Tests;

public class InstallTests : WindowTest
{
    private readonly ProductInfo _product = ProductInfo.Load();
    private readonly AppPaths _paths = AppPaths.ForCurrentUser(ProductInfo.Load());

    /// <summary>Runs xdotool, the stand-in for the person at the keyboard; gives what it printed.</summary>
    private static string Xdotool(string arguments)
    {
        // timeout ends each xdotool run after 60 seconds, so a window that never appears fails the
        // exit-code check instead of hanging the test.
        using var xdotool = Process.Start(new ProcessStartInfo("timeout", "60 xdotool " + arguments) { UseShellExecute = false, RedirectStandardOutput = true })!;
        var output = xdotool.StandardOutput.ReadToEnd();
        xdotool.WaitForExit();
        Assert.Equal(0, xdotool.ExitCode);
        // Only the first printed line is kept, which for a search is the first matching window id.
        return output.Split('\n')[0];
    }

    [Fact]
    public void The_single_file_build_started_from_a_download_installs_and_starts_the_installed_copy()
    {
        var home = Environment.GetEnvironmentVariable("HOME")!;
        var installDir = Path.Combine(home, ".local/share/Programs/Valnovik/Example Notes");
        var installed = Path.Combine(installDir, "ExampleNotes.exe");
        var download = Path.Combine(home, "Downloads", "ExampleNotes.exe");
        // Removing the install folder first makes this a fresh install each run.
        FileOps.DeleteFolder(installDir);
        Directory.CreateDirectory(Path.GetDirectoryName(download)!);
        // The host exe is found relative to the test output folder. Copying it into Downloads
        // makes the run start from a downloaded copy rather than the installed one.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/SingleFileHost/bin/Debug/net48/SingleFileHost.exe"), download, true);

        using var setup = Process.Start(new ProcessStartInfo("mono", $"\"{download}\"") { UseShellExecute = false })!;
        try
        {
            // With --sync, search waits until a window with exactly this title exists, then prints
            // its id.
            var page = Xdotool("search --sync --name \"^Install Example Notes$\"");
            // Tick "Add a desktop shortcut", then Enter for Install, the default button.
            Xdotool($"windowfocus --sync {page} sleep 1 key shift+Tab space Return");
            // Setup must exit with 0 on its own. The next search then waits for the installed
            // copy's main window, which shows that setup started it.
            Assert.True(setup.WaitForExit(60000));
            Assert.Equal(0, setup.ExitCode);
            Xdotool("search --sync --name \"^Example Notes$\"");

            Assert.True(File.Exists(installed));
            Assert.Equal(installed, ShellLink.TargetOf(Path.Combine(home, ".config/Microsoft/Windows/Start Menu/Programs/Example Notes/Example Notes.lnk")));
            Assert.Equal(installed, ShellLink.TargetOf(Path.Combine(home, "Desktop/Example Notes.lnk")));
            using var entry = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Valnovik.ExampleNotes");
            Assert.Equal("1.2.0", entry?.GetValue("DisplayVersion"));
            Assert.Equal($"\"{installed}\" --uninstall", entry?.GetValue("UninstallString"));
        }
        finally
        {
            // If a check failed first, setup may still run, and the installed copy it started
            // keeps running. Both are ended here, the copy by its path, so neither outlives the
            // test.
            if (!setup.HasExited) setup.Kill();
            Process.Start("pkill", $"-f \"{installed}\"")!.WaitForExit();
        }
    }

    private void InstallFake()
    {
        Directory.CreateDirectory(_paths.InstallDir);
        File.WriteAllText(_paths.InstalledExe, "program");
        // The first former Start menu shortcut is created as well, so the tests can check that
        // uninstall removes it too.
        foreach (var link in new[] { _paths.StartMenuShortcut, _paths.DesktopShortcut!, _paths.FormerStartMenuShortcuts[0] })
            ShellLink.Create(link, _paths.InstalledExe, _paths.InstallDir, _product.DisplayName, _product.AppUserModelId);
        using var key = Registry.CurrentUser.CreateSubKey(_paths.UninstallKey);
        key.SetValue("DisplayVersion", _product.Version);
        // A settings file in each of the two folders lets a test tell whether uninstall kept or
        // removed them.
        foreach (var folder in new[] { _paths.SettingsDir, _paths.LocalDataDir })
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "settings.json"), "{}");
        }
    }

    [Fact]
    public void Uninstall_with_settings_ticked_removes_shortcuts_entry_install_folder_and_settings()
    {
        InstallFake();
        Ui.WhenDialog(Wording.UninstallHeading(_product), page =>
        {
            // Ticking the remove-settings box before Uninstall is what lets the settings folders
            // go.
            Ui.All(page).OfType<CheckBox>().Single(b => b.Text == Wording.RemoveSettingsBox).Checked = true;
            Ui.Click(page, "Uninstall");
        });

        Assert.False(SelfInstall.Run(_product, ["--uninstall"]));

        foreach (var file in new[] { _paths.StartMenuShortcut, _paths.DesktopShortcut!, _paths.FormerStartMenuShortcuts[0], _paths.InstalledExe })
            Assert.False(File.Exists(file), file);
        // The settings folder's parent is checked too: once emptied it must be gone.
        foreach (var folder in new[] { _paths.InstallDir, _paths.StartMenuDir, _paths.SettingsDir, _paths.LocalDataDir, Path.GetDirectoryName(_paths.SettingsDir)! })
            Assert.False(Directory.Exists(folder), folder);
        Assert.Null(Registry.CurrentUser.OpenSubKey(_paths.UninstallKey));
    }

    [Fact]
    public void Uninstall_lists_what_it_could_not_remove_and_keeps_settings_unless_ticked()
    {
        InstallFake();
        File.Delete(_paths.StartMenuShortcut);
        // A folder at the shortcut's path, with something inside it, makes that one removal fail.
        Directory.CreateDirectory(Path.Combine(_paths.StartMenuShortcut, "in the way"));
        string? note = null;
        // Uninstall is clicked with the settings box left unticked, so the settings must stay.
        Ui.WhenDialog(Wording.UninstallHeading(_product), page => Ui.Click(page, "Uninstall"));
        Ui.WhenDialog(Wording.UninstallFailedHeading(_product), dialog =>
        {
            note = Ui.Words(dialog);
            Ui.Click(dialog, "OK");
        });

        try
        {
            SelfInstall.Run(_product, ["--uninstall"]);

            // The note must list each path it could not remove on a line of its own.
            Assert.Contains("\n" + _paths.StartMenuShortcut, note);
            // One failure stops nothing else: the install folder is still removed.
            Assert.False(Directory.Exists(_paths.InstallDir));
            Assert.True(File.Exists(Path.Combine(_paths.SettingsDir, "settings.json")));
        }
        finally
        {
            // This cleanup removes what uninstall left behind on purpose, including the blocking
            // folder in the Start menu folder.
            FileOps.DeleteFolder(_paths.StartMenuDir);
            FileOps.DeleteFolder(Path.GetDirectoryName(_paths.SettingsDir)!);
            FileOps.DeleteFolder(Path.GetDirectoryName(_paths.LocalDataDir)!);
        }
    }

    [Fact]
    public void The_install_page_says_what_installing_does_to_the_installed_version()
    {
        // A null or blank installed version gives no status line.
        Assert.Null(Wording.InstallStatus(_product, null));
        Assert.Null(Wording.InstallStatus(_product, " "));
        Assert.Contains("Installing updates it to 2.0.0", Wording.InstallStatus(_product, "1.10"));
        Assert.StartsWith("This version is already installed", Wording.InstallStatus(_product, "2.0.0.0"));
        Assert.Contains("A newer version (10.0) is installed now", Wording.InstallStatus(_product, "10.0"));
        Assert.Contains("A newer version (3) is installed now", Wording.InstallStatus(_product, "3"));
    }

    [Fact]
    public void Paths_compare_whole_and_a_folder_holds_only_what_is_below_it()
    {
        // The comparison resolves .. segments and ignores case. x.exe2 still differs from x.exe,
        // so names are compared whole and not by prefix.
        Assert.True(AppPaths.SamePath("/home/a/App/../App/x.exe", "/HOME/A/app/X.EXE"));
        Assert.False(AppPaths.SamePath("/home/a/App/x.exe", "/home/a/App/x.exe2"));
        // A folder counts as inside itself, with or without a trailing slash. App2 is not inside
        // App, though its path begins the same way.
        Assert.True(AppPaths.IsInside("/home/a/App", "/home/a/App/"));
        Assert.True(AppPaths.IsInside("/home/a/app/sub/x.exe", "/home/a/App"));
        Assert.False(AppPaths.IsInside("/home/a/App2/x.exe", "/home/a/App"));
        Assert.True(_paths.IsInstalledCopy(_paths.InstallDir + "/./" + _product.ExeName));
    }

    [Fact]
    public void A_payload_skips_kept_files_removes_what_the_last_one_left_and_records_what_it_put()
    {
        // A new folder for each run keeps runs from seeing each other's files.
        var folder = Path.Combine(Path.GetTempPath(), "valnovik-payload-" + Guid.NewGuid().ToString("N"));
        var manifest = Path.Combine(folder, "payload.txt");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "App.exe"), "just copied");
        File.WriteAllText(Path.Combine(folder, "old.dll"), "from the last payload");
        File.WriteAllText(Path.Combine(folder, "mine.txt"), "never in a payload");
        // The manifest lists what the last payload put, so old.dll is the only file the install
        // may remove; mine.txt is not listed and must survive.
        File.WriteAllLines(manifest, ["old.dll"]);
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var name in new[] { "App.exe", "new.dll", "data/words.txt" })
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                    writer.Write("payload " + name);
        zip.Position = 0;

        try
        {
            // App.exe is passed as a kept file, so the archive's copy of it must not overwrite the
            // file already there.
            PayloadInstaller.Install(zip, folder, manifest, [Path.Combine(folder, "App.exe")]);

            Assert.Equal("just copied", File.ReadAllText(Path.Combine(folder, "App.exe")));
            Assert.Equal("payload data/words.txt", File.ReadAllText(Path.Combine(folder, "data", "words.txt")));
            Assert.False(File.Exists(Path.Combine(folder, "old.dll")));
            // The new manifest lists only the files this payload wrote, in archive order and with
            // / separators; the skipped App.exe is left out.
            Assert.Equal(["new.dll", "data/words.txt"], File.ReadAllLines(manifest));

            // RemovePrevious must delete every file the manifest lists and the manifest itself.
            // Only the kept App.exe and mine.txt, which no payload put there, may remain.
            PayloadInstaller.RemovePrevious(folder, manifest);
            Assert.Equal(["App.exe", "mine.txt"], Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(Path.GetFileName).OrderBy(n => n));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void A_shortcut_is_read_back_with_its_target_and_carries_the_AppUserModelID()
    {
        var link = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Ünïcode app.lnk");
        var target = "/home/a/Programs/Ünïcode app/App.exe";
        try
        {
            ShellLink.Create(link, target, "/home/a/Programs/Ünïcode app", "Ünïcode app", "Valnovik.Unicode");

            Assert.Equal(target, ShellLink.TargetOf(link));
            var bytes = File.ReadAllBytes(link);
            // A shell link file begins with its header size, 0x4C, as a little-endian 32-bit
            // value.
            Assert.Equal(0x4C, BitConverter.ToInt32(bytes, 0));
            // The AppUserModelID must be stored as UTF-16 with a closing zero character. Comparing
            // hex strings finds those bytes anywhere in the file.
            Assert.Contains(BitConverter.ToString(Encoding.Unicode.GetBytes("Valnovik.Unicode\0")), BitConverter.ToString(bytes));
            // Text longer than a header but without a link's bytes must read back as null, and so
            // must a path that doesn't exist.
            File.WriteAllText(link, "not a shortcut at all, but long enough to be read as one: 0123456789012345678901234567890123456789012345678901234567890123456789");
            Assert.Null(ShellLink.TargetOf(link));
            Assert.Null(ShellLink.TargetOf(link + ".missing"));
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(link)!, true);
        }
    }

    [Fact]
    public void The_Apps_entry_names_the_product_and_uninstalls_through_the_installed_exe()
    {
        // Values is a pure function of the paths, a size and a date, so no registry is touched.
        // Keying the result by Name lets each value be checked by itself.
        var values = UninstallEntry.Values(_paths, 4097, new DateTime(2026, 3, 9)).ToDictionary(v => v.Name);

        Assert.Equal(_product.DisplayName, values["DisplayName"].Value);
        Assert.Equal("2.0.0", values["DisplayVersion"].Value);
        Assert.Equal("VALNOVIK", values["Publisher"].Value);
        Assert.Equal(_paths.InstallDir, values["InstallLocation"].Value);
        Assert.Equal($"\"{_paths.InstalledExe}\" --uninstall", values["UninstallString"].Value);
        // The date is written as yyyyMMdd text.
        Assert.Equal("20260309", values["InstallDate"].Value);
        // 4097 comes out as 5 and is stored as a DWORD. NoModify and NoRepair are DWORD 1, while
        // DisplayIcon is stored as a string.
        Assert.Equal((5, true), ((int)values["EstimatedSize"].Value, values["EstimatedSize"].IsDword));
        Assert.All(new[] { "NoModify", "NoRepair" }, name => Assert.Equal((1, true), ((int)values[name].Value, values[name].IsDword)));
        Assert.False(values["DisplayIcon"].IsDword);
    }

    [Fact]
    public void The_cleanup_command_waits_then_removes_the_folder_and_only_an_empty_parent()
    {
        // An argument of 5 gives ping -n 6. The first echo returns at once and each later one
        // comes about a second apart, so six echoes wait about five seconds.
        var arguments = CleanupCommand.Arguments(5);

        Assert.Contains("ping -n 6 localhost >nul", arguments);
        Assert.Contains("rd /s /q \"%VALNOVIK_REMOVE_FOLDER%\"", arguments);
        // The parent is removed with a plain rd, which fails on a folder that still holds
        // anything, so only an empty parent goes. The command must run in this order: wait, then
        // the folder, then the parent.
        Assert.Contains("& rd \"%VALNOVIK_REMOVE_PARENT%\"", arguments);
        Assert.True(arguments.IndexOf("ping") < arguments.IndexOf("FOLDER") && arguments.IndexOf("FOLDER") < arguments.IndexOf("PARENT"));
    }
}
