using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Valnovik.Common;

// First run from anywhere that isn't the install folder offers to install; afterwards the copied
// file updates itself from wherever someone downloads a newer copy. No installer. Removal lives
// under Settings -> Apps, beside every other program, and comes back with this file.
public static class SelfInstall
{
	private sealed class InstallProblem : Exception { public InstallProblem(string message) : base(message) { } }

	private enum Outcome { Cancelled, Installed, Failed }

	/// <summary>
	/// Returns true when the caller should go on and open the program in this process, and false
	/// when this process should exit because it uninstalled, or because it installed and started
	/// the installed copy.
	/// </summary>
	public static bool Run(ProductInfo product, string[] args)
	{
		SetAppUserModelId(product);
		AppPaths paths = AppPaths.ForCurrentUser(product);
		if (args.Any(a => string.Equals(a, "--uninstall", StringComparison.OrdinalIgnoreCase)))
		{
			Uninstall(product, paths);
			return false;
		}

		string exe = Environment.ProcessPath;
		// Only a single-file build outside a debugger is offered an install; anything else opens
		// as it is.
		if (string.IsNullOrEmpty(exe) || !IsSingleFileApp || Debugger.IsAttached) return true; // running from a checkout or the IDE
		if (paths.IsInstalledCopy(ValnovikNative.LongPath(exe))) return true;

		return OfferToInstall(product, paths, exe, args);
	}

	// True for the downloaded .exe; a checkout launched with `dotnet run` has a real location on disk.
	public static bool IsSingleFileApp => string.IsNullOrEmpty(typeof(SelfInstall).Assembly.Location);

	// Call this at the very top of Main, before any window - Windows derives the taskbar button's
	// identity from the executable's name unless an explicit ID is set, and pinning that button
	// later pins the wrong program.
	public static void SetAppUserModelId(ProductInfo product)
	{
		try { ValnovikNative.SetCurrentProcessExplicitAppUserModelID(product.AppUserModelId); }
		catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { /* old Windows builds */ }
	}

	// Null when the product isn't installed.
	public static string InstalledVersion(AppPaths paths)
	{
		if (!File.Exists(paths.InstalledExe)) return null;
		try
		{
			using RegistryKey key = Registry.CurrentUser.OpenSubKey(paths.UninstallKey);
			return key?.GetValue("DisplayVersion") as string;
		}
		catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return null; }
	}

	private static bool OfferToInstall(ProductInfo product, AppPaths paths, string exe, string[] args)
	{
		// The task dialog's async handlers resume through this context, so the code after each
		// await runs on the UI thread.
		if (SynchronizationContext.Current is not WindowsFormsSynchronizationContext)
			SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
		string installed = InstalledVersion(paths);
		string status = Wording.InstallStatus(product, installed);
		TaskDialogIcon mark = ValnovikDialogs.AppTaskIcon();

		// AllowCloseDialog is false so that clicking Install runs the Click handler without
		// closing the dialog, which then navigates to the progress page or stays put if closing
		// the running copy is declined.
		var install = new TaskDialogButton(Wording.InstallButton, true, true) { AllowCloseDialog = false };
		var openIt = new TaskDialogButton(Wording.JustOpenButton, true, true);
		var cancel = new TaskDialogButton(Wording.Cancel, true, true);

		var page = new TaskDialogPage
		{
			Caption = Wording.InstallCaption(product),
			Heading = Wording.InstallHeading(product),
			Text = status == null ? Wording.InstallText(product) : Wording.InstallText(product) + "\n\n" + status,
			Icon = mark,
			Verification = new TaskDialogVerificationCheckBox(Wording.DesktopShortcutBox, false),
			Buttons = { install, openIt, cancel },
			DefaultButton = install,
			AllowCancel = true,
		};
		var progress = new TaskDialogPage
		{
			Caption = page.Caption,
			Heading = Wording.Installing(product),
			Text = Wording.InstallingText,
			Icon = mark,
			ProgressBar = new TaskDialogProgressBar(TaskDialogProgressBarState.Marquee),
			Buttons = { new TaskDialogButton(Wording.Cancel, true, true) { Enabled = false } },
			AllowCancel = false,   // cancelling mid-copy would leave the install folder half-written
		};

		// The async handler writes these values and the code after ShowDialog reads them. This
		// works because ShowDialog returns only after the handler has closed the dialog.
		Outcome outcome = Outcome.Cancelled;
		Exception failure = null;
		bool desktopShortcut = false;
		bool closeRunningCopy = false;

		install.Click += (s, e) =>
		{
			// The checkbox is read at click time, because the page is replaced by the progress
			// page right after.
			desktopShortcut = page.Verification.Checked;    // read on the UI thread, before CopyFiles touches the disk
			closeRunningCopy = SingleInstance.IsRunning(product);
			if (closeRunningCopy && !ConfirmClose(page.BoundDialog, product)) return;
			page.Navigate(progress);
		};

		progress.Created += async (s, e) =>
		{
			// Without the yield, the work would start inside Created, before the progress page has
			// been drawn.
			await Task.Yield();    // get the dialog on screen first
			try
			{
				if (closeRunningCopy)
				{
					progress.Heading = Wording.ClosingApp(product);
					// Runs off the UI thread so the dialog keeps drawing.
					if (!await Task.Run(() => SingleInstance.AskToQuit(product, TimeSpan.FromSeconds(20))))
						throw new InstallProblem(Wording.AppDidNotClose(product));
					progress.Heading = Wording.Installing(product);
				}
				// The file copy runs off the UI thread, but shortcuts and registry writes come
				// back to it after the await.
				long bytes = await Task.Run(() => CopyFiles(paths, exe));
				AddShortcutsAndEntry(product, paths, bytes, desktopShortcut);   // shell interop - UI thread only
				outcome = Outcome.Installed;
			}
			catch (Exception ex) { failure = ex; outcome = Outcome.Failed; }
			// Closing the dialog ends ShowDialog, and the outcome set above decides what happens
			// next. If the dialog is already closed, the InvalidOperationException is ignored.
			try { progress.BoundDialog?.Close(); } catch (InvalidOperationException) { /* already closed */ }
		};

		TaskDialogButton chosen = TaskDialog.ShowDialog(page);

		switch (outcome)
		{
			case Outcome.Installed:
				StartInstalledCopy(product, paths, args);
				return false;
			case Outcome.Failed:
				return OfferAfterFailure(product, failure);
			default:
				// This covers Cancelled, the dialog's close box, and Just open it. Only Just open
				// it lets the program run from where it was downloaded.
				return chosen == openIt;
		}
	}

	private static long CopyFiles(AppPaths paths, string exe)
	{
		Directory.CreateDirectory(paths.InstallDir);
		FileOps.CopyReplacing(exe, paths.InstalledExe);
		RemoveDownloadMark(paths.InstalledExe);
		// Old executable names left by earlier builds are deleted. The SamePath check stops the
		// copy made just above from being deleted when an old name matches the current one.
		foreach (string former in paths.FormerExes)
		{
			if (AppPaths.SamePath(former, paths.InstalledExe)) continue;
			try { File.Delete(former); }
			catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* a leftover old copy is harmless */ }
		}
		using (System.IO.Stream payload = typeof(SelfInstall).Assembly.GetManifestResourceStream("payload.zip"))
		{
			if (payload != null) PayloadInstaller.Install(payload, paths.InstallDir, paths.PayloadManifest,
				new[] { paths.InstalledExe });   // the zip carries a precompiled .exe - don't overwrite the one we just copied
			else PayloadInstaller.RemovePrevious(paths.InstallDir, paths.PayloadManifest);   // this build doesn't carry one, but an older build might have left one
		}
		// The folder size is measured after the payload is unpacked, so the Apps entry reports
		// what is actually on disk.
		return FileOps.FolderSize(paths.InstallDir);
	}

	// A downloaded copy still carries its Zone.Identifier stream; the installed one runs for real,
	// not under Mark of the Web's extra scrutiny. Already gone if it was unblocked in Properties.
	private static void RemoveDownloadMark(string file)
	{
		try { File.Delete(file + ":Zone.Identifier"); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
	}

	// Shortcuts and the Settings -> Apps entry; both are permission-free writes.
	private static void AddShortcutsAndEntry(ProductInfo product, AppPaths paths, long bytes, bool desktopShortcut)
	{
		// If an old-named desktop shortcut was removed, it is replaced even when the checkbox was
		// left clear, so a person who had one keeps one.
		if (RemoveFormerShortcuts(paths)) desktopShortcut = true;
		ShellLink.Create(paths.StartMenuShortcut, paths.InstalledExe, paths.InstallDir, product.DisplayName, product.AppUserModelId);
		if (desktopShortcut && paths.DesktopShortcut != null)
			ShellLink.Create(paths.DesktopShortcut, paths.InstalledExe, paths.InstallDir, product.DisplayName, product.AppUserModelId);

		using RegistryKey key = Registry.CurrentUser.CreateSubKey(paths.UninstallKey, true);
		foreach (RegistryValue value in UninstallEntry.Values(paths, bytes, DateTime.Now))
			key.SetValue(value.Name, value.Value, value.IsDword ? RegistryValueKind.DWord : RegistryValueKind.String);
	}

	// This product's old names only, and only the ones that still point into the install folder.
	private static bool RemoveFormerShortcuts(AppPaths paths)
	{
		bool hadDesktop = false;
		foreach (string shortcut in paths.FormerStartMenuShortcuts.Concat(paths.FormerDesktopShortcuts))
		{
			if (!File.Exists(shortcut)) continue;
			string target = ShellLink.TargetOf(shortcut);
			// Shortcuts that point anywhere else are left alone, even when they carry an old name.
			if (target == null || !AppPaths.IsInside(target, paths.InstallDir)) continue;
			try
			{
				File.Delete(shortcut);
				// Only a successful delete counts. A desktop shortcut that could not be removed
				// does not trigger a new one.
				if (paths.FormerDesktopShortcuts.Contains(shortcut)) hadDesktop = true;
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* a shortcut is a convenience, not worth failing an install over */ }
		}
		return hadDesktop;
	}

	// Don't make the person hunt for the program they just installed.
	private static void StartInstalledCopy(ProductInfo product, AppPaths paths, string[] args)
	{
		try
		{
			var info = new ProcessStartInfo(paths.InstalledExe) { UseShellExecute = false, WorkingDirectory = paths.InstallDir };
			// ArgumentList passes each argument on as a separate, quoted element, so arguments
			// containing spaces are kept intact.
			foreach (string a in args) info.ArgumentList.Add(a);   // the original invocation's arguments, exactly
			Process.Start(info)?.Dispose();
		}
		catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
		{
			ValnovikDialogs.Note(null, product.DisplayName, product.DisplayName, Wording.InstalledButNotStarted(product), null);
		}
	}

	private static bool OfferAfterFailure(ProductInfo product, Exception failure)
	{
		var openIt = new TaskDialogButton(Wording.JustOpenButton, true, true);
		var page = new TaskDialogPage
		{
			Caption = Wording.InstallCaption(product),
			Heading = Wording.InstallFailedHeading(product),
			Text = Wording.InstallFailedText(Reason(product, failure)),
			Icon = TaskDialogIcon.Warning,
			Buttons = { openIt, new TaskDialogButton(Wording.Cancel, true, true) },
			DefaultButton = openIt,
			AllowCancel = true,
		};
		return TaskDialog.ShowDialog(page) == openIt;
	}

	// `failure` is the exception SelfInstall itself caught; HResult's low word is the Win32 error code:
	// 32/33 are ERROR_SHARING_VIOLATION / ERROR_LOCK_VIOLATION.
	private static string Reason(ProductInfo product, Exception failure) => failure switch
	{
		InstallProblem p => p.Message,
		IOException when (failure.HResult & 0xFFFF) is 32 or 33 => Wording.FilesInUse(product),
		IOException when (failure.HResult & 0xFFFF) is 39 or 112 => Wording.DiskFull,
		_ => failure.Message,
	};

	private static bool ConfirmClose(TaskDialog over, ProductInfo product)
	{
		var close = new TaskDialogButton(Wording.CloseAndContinue, true, true);
		var page = new TaskDialogPage
		{
			Caption = product.DisplayName,
			Heading = Wording.AppIsOpenHeading(product),
			Text = Wording.AppIsOpenText(product),
			Icon = TaskDialogIcon.Warning,
			Buttons = { close, new TaskDialogButton(Wording.Cancel, true, true) },
			DefaultButton = close,
			AllowCancel = true,
		};
		// With no owner dialog to centre over, the confirmation opens as its own top-level dialog.
		return (over == null ? TaskDialog.ShowDialog(page) : TaskDialog.ShowDialog(over.Handle, page, TaskDialogStartupLocation.CenterOwner)) == close;
	}

	private static void Uninstall(ProductInfo product, AppPaths paths)
	{
		var remove = new TaskDialogButton(Wording.UninstallButton, true, true);
		var page = new TaskDialogPage
		{
			Caption = Wording.UninstallCaption(product),
			Heading = Wording.UninstallHeading(product),
			Text = Wording.UninstallText(product),
			Icon = ValnovikDialogs.AppTaskIcon(),
			Verification = new TaskDialogVerificationCheckBox(Wording.RemoveSettingsBox, false),
			Buttons = { remove, new TaskDialogButton(Wording.Cancel, true, true) },
			DefaultButton = remove,
			AllowCancel = true,
		};
		if (TaskDialog.ShowDialog(page) != remove) return;
		bool removeSettings = page.Verification.Checked;

		// Deleting files while another copy runs from the folder would fail or leave it half
		// removed, so that copy is asked to quit first. If it doesn't quit, nothing is removed.
		if (SingleInstance.IsRunning(product))
		{
			if (!ConfirmClose(null, product)) return;
			if (!SingleInstance.AskToQuit(product, TimeSpan.FromSeconds(20)))
			{
				ValnovikDialogs.Note(null, Wording.UninstallCaption(product), Wording.AppIsOpenHeading(product),
					Wording.AppDidNotClose(product), TaskDialogIcon.Warning);
				return;
			}
		}

		var leftBehind = new List<string>();
		void Try(string what, Action action) { try { action(); } catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { leftBehind.Add(what); } }
		Try(paths.StartMenuShortcut, () => File.Delete(paths.StartMenuShortcut));
		// The return value is ignored here. It only matters when reinstalling.
		RemoveFormerShortcuts(paths);
		FileOps.DeleteFolderIfEmpty(paths.StartMenuDir);
		if (paths.DesktopShortcut != null)
		{
			string target = ShellLink.TargetOf(paths.DesktopShortcut);
			// The desktop shortcut is deleted only while it still points into the install folder,
			// so a shortcut the person has pointed elsewhere stays.
			if (target != null && AppPaths.IsInside(target, paths.InstallDir)) Try(paths.DesktopShortcut, () => File.Delete(paths.DesktopShortcut));
		}
		// Removing the key takes the product off Settings -> Apps even if file deletion later
		// leaves things behind.
		Try($@"HKEY_CURRENT_USER\{paths.UninstallKey}", () => Registry.CurrentUser.DeleteSubKeyTree(paths.UninstallKey, throwOnMissingSubKey: false));
		if (removeSettings)
		{
			if (!FileOps.DeleteFolder(paths.SettingsDir)) leftBehind.Add(paths.SettingsDir);
			if (!FileOps.DeleteFolder(paths.LocalDataDir)) leftBehind.Add(paths.LocalDataDir);
			FileOps.DeleteFolderIfEmpty(Path.GetDirectoryName(paths.SettingsDir));    // %APPDATA%\Valnovik if empty
			FileOps.DeleteFolderIfEmpty(Path.GetDirectoryName(paths.LocalDataDir));   // %LOCALAPPDATA%\Valnovik
		}
		// Last, so a failure never strands a half-removed product: this process may be the one running from the folder.
		string parentDir = Path.GetDirectoryName(paths.InstallDir);
		string me = Environment.ProcessPath;
		// A running executable can't be deleted, so when this process runs from the folder, a
		// detached cmd removes the folder after exit.
		if (me != null && AppPaths.IsInside(ValnovikNative.LongPath(me), paths.InstallDir)) RemoveAfterExit(paths.InstallDir, parentDir);
		else
		{
			if (!FileOps.DeleteFolder(paths.InstallDir)) leftBehind.Add(paths.InstallDir);
			FileOps.DeleteFolderIfEmpty(parentDir);
		}

		// List whatever couldn't be removed so the person can delete it themselves.
		if (leftBehind.Count > 0)
			ValnovikDialogs.Note(null, Wording.UninstallCaption(product), Wording.UninstallFailedHeading(product),
				"These couldn't be removed. You can delete them yourself:\n" + string.Join("\n", leftBehind), TaskDialogIcon.Warning);
	}

	// cmd double-quotes every argument because a path can hold spaces; the folder and its parent
	// travel as environment variables instead of being escaped into the command line.
	private static void RemoveAfterExit(string folder, string parent)
	{
		// Out of the folder before this process exits: Windows will not delete a process's own
		// current directory. The cleanup command line stays absolute, so cmd still finds the folder.
		string safe = Path.GetTempPath();
		var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), CleanupCommand.Arguments(5))
		{
			UseShellExecute = false,
			CreateNoWindow = true,
			WindowStyle = ProcessWindowStyle.Hidden,
			WorkingDirectory = safe,
		};
		// The paths are passed as environment variables, so the command line needs no escaping of
		// quotes or special characters.
		info.Environment["VALNOVIK_REMOVE_FOLDER"] = folder;
		info.Environment["VALNOVIK_REMOVE_PARENT"] = parent;
		Process.Start(info)?.Dispose();
		// This runs after the cleanup process has started, and moves this process's own working
		// directory out of the folder before it exits.
		Environment.CurrentDirectory = safe;
	}
}
