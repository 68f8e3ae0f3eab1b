using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using RemoteConnections.Foundation;
using RemoteConnections.Resources;
using RemoteConnections.Settings;

namespace RemoteConnections.Direct;

/// <summary>
/// Keeps the app current and tells the user when there is something to install.
///
/// The check runs shortly after launch and once a day after that. A notice waits while the app
/// is busy or the shell reports that the user does not accept notifications. When the update
/// can be installed at once, it is installed without asking.
/// </summary>
public sealed class UpdateNotifier
{
	/// <summary>This build's version, normalised to the manifest's scheme for comparison against it.</summary>
	public static Version CurrentVersion { get; } = UpdateManifest.Normalize(typeof( UpdateNotifier ).Assembly.GetName().Version ?? new Version(1, 0));

	UpdateChecker Checker;
	Func<bool> IsBusy;
	AlertDialog? _dialog;
	bool _checkedSinceLaunch;
	bool _menuCheck;

	public UpdateNotifier(UpdateChecker checker, Func<bool> isBusy)
	{
		Checker = checker;
		IsBusy = isBusy;
	}

	/// <summary>Whether a newly published version is downloaded and installed the moment the check finds it.</summary>
	public bool InstallsAtOnce { get; init; }

	[DllImport("shell32.dll")]
	static extern int SHQueryUserNotificationState(out int state);

	/// <summary>The answer the last check left in the preferences, or <c>null</c> when the app is current.</summary>
	public UpdateInfo? Available
	{
		get
		{
			var stored = Preferences.Shared.AvailableUpdate;
			// A stored version that is not newer than this build counts as nothing available, so a
			// stale record left from before an upgrade is ignored.
			if ( stored is null || UpdateManifest.ParseVersion(stored.Version) is not { } version || !UpdateManifest.IsNewer(version, CurrentVersion) ) return null;
			UpdateInstaller? installer = null;
			// An installer is rebuilt only when every field is present and the file link resolves
			// to itself against the default download base; otherwise the offer falls back to the
			// download page.
			if ( stored is { File: { } file, Length: > 0 } && stored.Sha256 is { } sha && stored.Signature is { } signature &&
				Uri.TryCreate(file, UriKind.Absolute, out var target) && UpdateManifest.Link(file, UpdateManifest.DefaultDownload) == target )
			{
				// A signature that is not valid Base64 drops the installer rather than the whole
				// offer.
				try { installer = new UpdateInstaller(target, stored.Length, sha, Convert.FromBase64String(signature)); }
				catch ( FormatException ) { }
			}
			return new UpdateInfo(version, UpdateManifest.Link(stored.Download, UpdateManifest.DefaultDownload),
				UpdateManifest.Link(stored.Notes, UpdateManifest.DefaultNotes), installer, stored.Critical);
		}
	}

	/// <summary>Runs the launch-and-daily check.  Errors are swallowed: the updater never stops the app.</summary>
	public async void Start(CancellationToken stop)
	{
		try
		{
			// Waits 5 seconds when updates install at once, otherwise 60, so the check does not
			// compete with startup.
			await Task.Delay(TimeSpan.FromSeconds(InstallsAtOnce ? 5 : 60), stop);
			while ( !stop.IsCancellationRequested )
			{
				var now = DateTimeOffset.UtcNow;
				// A clock that moved backwards (now before last) also forces a fresh check, so a
				// future timestamp cannot block checks for good.
				var checkDue = !_checkedSinceLaunch || Preferences.Shared.LastUpdateCheck is not { } last || now - last >= TimeSpan.FromDays(1) || now < last;
				try
				{
					if ( Preferences.Shared.CheckForUpdates || InstallsAtOnce )
					{
						// Between daily checks only a critical update is repeated, and only when
						// the announcement rules allow it.
						if ( checkDue ) await CheckAsync(true, stop);
						else if ( Available is { Critical: true } available && ShouldAnnounce(available, false) ) await AnnounceAsync(available, stop);
					}
				}
				catch ( Exception e ) when ( e is not OperationCanceledException ) { }
				// Wakes hourly; the one-day rule above decides whether that hour does a network
				// check.
				await Task.Delay(TimeSpan.FromHours(1), stop);
			}
		}
		catch ( OperationCanceledException ) { }
	}

	/// <summary>Checks once, records the result, and returns it.  Announces when asked and not busy.</summary>
	public async Task<UpdateCheck> CheckAsync(bool announce, CancellationToken stop = default)
	{
		var check = await Checker.CheckAsync(CurrentVersion, ThisPC.WindowsVersion, stop);
		// Only a definite answer stamps the check time and replaces the stored update, so an
		// offline attempt keeps the previous result and is retried next hour.
		if ( check.Status is not UpdateStatus.Available and not UpdateStatus.UpToDate ) return check; // failures leave the last answer alone
		Preferences.Shared.LastUpdateCheck = DateTimeOffset.UtcNow;
		var firstCheckSinceLaunch = !_checkedSinceLaunch;
		_checkedSinceLaunch = true;
		if ( check is { Status: UpdateStatus.Available, Update: { } update } )
		{
			var installer = update.Installer;
			Preferences.Shared.AvailableUpdate = new StoredUpdate(Format(update.Version), update.Download.AbsoluteUri, update.Notes.AbsoluteUri,
				installer?.File.AbsoluteUri, installer?.Length ?? 0, installer?.Sha256, installer is null ? null : Convert.ToBase64String(installer.Signature), update.Critical);
			// Installing at once skips the notice entirely; with no installer the update is still
			// announced as a download.
			if ( InstallsAtOnce && installer is not null )
			{
				SelfUpdate.Shared.Install(update);
				return check;
			}
			if ( announce && ShouldAnnounce(update, firstCheckSinceLaunch) ) await AnnounceAsync(update, stop);
		}
		else Preferences.Shared.AvailableUpdate = null;
		return check;
	}

	static bool ShouldAnnounce(UpdateInfo update, bool firstCheckSinceLaunch) =>
		UpdateAnnouncement.ShouldAnnounce(Format(update.Version), update.Critical, Preferences.Shared.AnnouncedUpdate, Preferences.Shared.CriticalUpdateAlert is { } alert ? (alert.Version, alert.Date) : null, firstCheckSinceLaunch, DateTimeOffset.UtcNow);

	/// <summary>Holds the notice until the screen is free and the user may be told something, then shows it if the version is still the one to install.</summary>
	async Task AnnounceAsync(UpdateInfo update, CancellationToken stop)
	{
		var decided = DateTimeOffset.UtcNow;
		while ( IsBusy() || !UserAcceptsNotices() ) await Task.Delay(TimeSpan.FromSeconds(30), stop);
		var version = Format(update.Version);
		// The wait may be long, so this skips the notice if it was already shown meanwhile; for
		// critical updates only an alert recorded after the decision counts.
		if ( update.Critical ? Preferences.Shared.CriticalUpdateAlert is { Version: var announced, Date: var alerted } alert && announced == version && alerted >= decided : Preferences.Shared.AnnouncedUpdate == version ) return;
		// Shows only if checking is still enabled and the stored update is still this version.
		if ( Preferences.Shared.CheckForUpdates && Available?.Version == update.Version ) Show();
	}

	/// <summary>Shows the offer.  Update installs the new version or opens its download page; What's New opens the release notes.</summary>
	public async void Show()
	{
		var update = Available;
		if ( update is null ) return;
		var version = Format(update.Version);
		// Recorded before the dialog appears, so the same version is not announced again even if
		// the dialog is dismissed.
		Preferences.Shared.AnnouncedUpdate = version;
		if ( update.Critical ) Preferences.Shared.CriticalUpdateAlert = new UpdateAlert(version, DateTimeOffset.UtcNow);
		// Only one offer dialog at a time; a second call brings the existing one forward.
		if ( _dialog is not null )
		{
			_dialog.BringToFront();
			return;
		}
		_dialog = update.Installer is null
			? new AlertDialog(Strings.Update_Title, string.Format(Strings.Update_Text, version, AppInfo.Version),
				[Strings.Update_Download, Strings.Update_WhatsNew, Strings.Update_Later], 2)
			: update.Critical
				? new AlertDialog(string.Format(Strings.Update_CriticalTitle, version), string.Format(Strings.Update_CriticalText, AppInfo.Version),
					[Strings.Update_Install, Strings.Update_WhatsNew, Strings.Update_Later], 2)
				: new AlertDialog(string.Format(Strings.Update_InstallTitle, version), string.Format(Strings.Update_InstallText, AppInfo.Version),
					[Strings.Update_Install, Strings.Update_WhatsNew, Strings.Update_Later], 2);
		var choice = await _dialog.Present(null);
		// Cleared after the dialog closes so the next call builds a fresh one.
		_dialog = null;
		if ( choice == 0 )
		{
			if ( update.Installer is null ) ThisPC.Open(update.Download);
			else SelfUpdate.Shared.Install(update);
		}
		else if ( choice == 1 ) ThisPC.Open(update.Notes);
	}

	/// <summary>The Help menu's check: searches now, announces only when something is found, otherwise says so in words.  Repeat presses are ignored while one search runs.</summary>
	public async void CheckFromMenu()
	{
		// Single-threaded UI flag; a second press while awaiting returns at once.
		if ( _menuCheck ) return;
		_menuCheck = true;
		try
		{
			UpdateCheck check;
			try { check = await CheckAsync(false); }
			catch ( Exception ) { check = new UpdateCheck(UpdateStatus.Failed, null); }
			if ( check.Status == UpdateStatus.Available ) { Show(); return; }
			var (title, message) = CheckResult(check.Status);
			await new AlertDialog(title, message, [Strings.Update_OK], 0).Present(null);
		}
		finally { _menuCheck = false; }
	}

	/// <summary>The two dialogs the user may see — nothing new, or that the check did not run — keyed by the status they arrived with.</summary>
	internal static (string Title, string Message) CheckResult(UpdateStatus status) => status switch
	{
		UpdateStatus.UpToDate => (Strings.Update_UpToDateTitle, string.Format(Strings.Update_UpToDateText, AppInfo.Version)),
		UpdateStatus.Offline => (Strings.Update_CheckFailedTitle, Strings.Update_ErrorOffline),
		_ => (Strings.Update_CheckFailedTitle, Strings.Update_ErrorServer),
	};

	/// <summary>True unless the shell reports that the user does not accept notifications now.</summary>
	static bool UserAcceptsNotices()
	{
		// A failed query (non-zero result) or a missing entry point counts as accepting notices,
		// so the notice is never held forever.
		try { return SHQueryUserNotificationState(out var state) != 0 || state == 5 /* QUNS_ACCEPTS_NOTIFICATIONS */; }
		catch ( Exception ) { return true; }
	}

	/// <summary>The version as shown to the user: three parts, or four for a servicing release.</summary>
	public static string Format(Version version) => version.Revision > 0 ? version.ToString(4) : version.ToString(3);

	/// <summary>The settings page's Updates section: the on/off switch, and a row with the version or the last result, a way to check by hand and, when there is one, the update.</summary>
	public UIElement[] SettingsSection()
	{
		var spinner = new Spinner(16) { VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
		var checkNow = new Button() { Content = Strings.Update_CheckNow, MinWidth = 80 };
		var updateNow = new Button() { Content = Strings.Update_Now, MinWidth = 80, Margin = new Thickness(8, 0, 0, 0) };
		if ( System.Windows.Application.Current?.TryFindResource("AccentButtonStyle") is System.Windows.Style accent ) updateNow.Style = accent;
		void RefreshAction() => updateNow.Visibility = Available is null ? Visibility.Collapsed : Visibility.Visible;
		RefreshAction();
		updateNow.Click += (_, _) => { if ( Available is { } info ) { if ( info.Installer is null ) ThisPC.Open(info.Download); else SelfUpdate.Shared.Install(info); } };
		var appVersion = Available is { } current ? string.Format(Strings.Update_Available, Format(current.Version)) : $"{AppInfo.Name} {AppInfo.Version}";
		var row = SettingsKit.Row(appVersion, null, SettingsKit.Buttons(spinner, checkNow, updateNow));
		// Depends on SettingsKit.Row putting the label first inside its first StackPanel.
		var status = (TextBlock)((StackPanel)row.Children[0]).Children[0];
		// Polite live setting lets screen readers announce the status text changes.
		AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
		checkNow.Click += async (_, _) =>
		{
			checkNow.IsEnabled = false;
			spinner.Visibility = Visibility.Visible;
			status.Text = Strings.Update_Checking;
			UpdateCheck result;
			try { result = await CheckAsync(false); } catch ( Exception ) { result = new UpdateCheck(UpdateStatus.Failed, null); }
			spinner.Visibility = Visibility.Collapsed;
			checkNow.IsEnabled = true;
			status.Text = result.Status switch
			{
				UpdateStatus.Available => string.Format(Strings.Update_Available, Format(result.Update!.Version)),
				UpdateStatus.UpToDate => string.Format(Strings.Update_UpToDate, AppInfo.Version),
				UpdateStatus.Offline => Strings.Update_ErrorOffline,
				_ => Strings.Update_ErrorServer
			};
			// The check may have set or cleared the stored update, so the Update button's
			// visibility follows it.
			RefreshAction();
			if ( result.Status == UpdateStatus.Available ) Show();
		};
		return
		[
			SettingsKit.Header(Strings.Update_Section),
			SettingsKit.Card(SettingsKit.SwitchRow(Strings.Update_CheckAutomatically, nameof(Preferences.CheckForUpdates)), row),
			SettingsKit.Footer(Strings.Update_Note)
		];
	}
}
