using Microsoft.Win32;

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace BelsaFen;

/// <summary>One installable game: its hosting, its disk, its update loop, its UI state.</summary>
public class GameSession : INotifyPropertyChanged
{
    /// <summary>What the next button press does.</summary>
    enum Next { None, Retry, Install, Play, Pause, Resume }

    public GameDef Game { get; }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action<GameSession>? GameStarted;
    public event Action<GameSession>? GameExited;

    /// <summary>Toast text, handled by the shell.</summary>
    public event Action<string>? Notify;

    public GameSession(GameDef Def)
    {
        Game = Def;
        // This re-raises every localised text when the language changes. The handler is never
        // removed, so Loc.I keeps this session alive.
        Loc.I.PropertyChanged += (_, _) => Raise(nameof(Status), nameof(ActionLabel), nameof(Notes), nameof(VersionText), nameof(Tagline));
    }

    // ---- presentation ----------------------------------------------------------------

    public string Title1 => Game.Title1;
    public string Title2 => Game.Title2;
    public string Initials => Game.Initials;
    public string Tagline => Loc.T(Game.TaglineKey);
    public string InstallDir => Settings.Current.InstallDir(Game);

    /// <summary>Human-readable status line. While <see cref="RawStatus"/> is set it wins, so
    /// exception text and updater messages are shown as-is.</summary>
    public string Status => RawStatus ?? Loc.F(StatusText.Key, StatusText.Args);
    private string? RawStatus;
    private (string Key, object[] Args) StatusText = ("Connecting", []);
    /// <summary>
    /// An empty key shows an ellipsis, the placeholder while no action is chosen.
    /// </summary>
    public string ActionLabel => ActionText.Key.Length > 0 ? Loc.T(ActionText.Key) : "…";
    private (string Key, object[] Args) ActionText = ("", []);
    public bool ActionEnabled => Action is not Next.None;
    public string Detail { get; private set; } = "";
    public double Progress { get; private set; }

    /// <summary>Idle means this game is free to start: no check, no update, not playing.</summary>
    public bool Idle => Cancel is null && Running is null;

    /// <summary>Verify only for something already installed and not busy.</summary>
    public bool CanVerify => Idle && Remote is not null && Installed;

    /// <summary>True when the install folder holds an executable.</summary>
    public bool Installed => Directory.Exists(InstallDir) && Directory.EnumerateFiles(InstallDir, "*.exe").Any();

    public bool IsBusy => Cancel is not null;
    public bool IsPlaying => Running is not null;

    /// <summary>Patch notes of the remote manifest, or a placeholder when there are none.</summary>
    public string Notes => Remote is null ? Loc.T("ServerDownShort")
        : string.IsNullOrWhiteSpace(Remote.Notes) ? Loc.T("NoNews")
        : Remote.Notes.Trim();

    public string VersionText => Remote is null ? "" : Loc.F("VersionX", Remote.Version);
    public string InstalledInfo
    {
        get
        {
            // This reads the local manifest on every get, and SetAction raises it on each state
            // change.
            var M = Installed ? MakeUpdater().Installed() : null;
            return M is null ? Loc.T("NotInstalled")
                : Loc.F("InstalledInfo", M.Version, M.Files.Sum(F => F.Size) / 1e9);
        }
    }
    public bool CanUninstall => Idle && Installed;

    private Manifest? Remote;

    private Next Action;
    private CancellationTokenSource? Cancel;
    private Process? Running;

    // ---- state -----------------------------------------------------------------------

    private void Raise(params string[] Names)
    {
        foreach (var N in Names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(N));
    }

    private void SetStatus(string Key, params object[] Args)
    {
        StatusText = (Key, Args);
        RawStatus = null;
        Raise(nameof(Status));
    }

    private void SetAction(Next A, string Key) { Action = A; ActionText = (Key, []); Raise(nameof(ActionLabel), nameof(ActionEnabled), nameof(Idle), nameof(CanVerify), nameof(Installed), nameof(InstallDir), nameof(IsBusy), nameof(IsPlaying), nameof(InstalledInfo), nameof(CanUninstall)); }

    private Updater MakeUpdater() =>
        new(InstallDir, Game.BaseUrl)
        {
            Status = S => Application.Current.Dispatcher.Invoke(() => { RawStatus = S; Raise(nameof(Status)); }),
            Progress = OnProgress,
            Downloading = On => Application.Current.Dispatcher.Invoke(() =>
            {
                // Only meaningful while a run is in flight. If the run has just failed and this
                // download signal lost the race to the catch block, painting "Pause" here would
                // leave the user a button that can no longer stop anything: the run is already gone.
                if (Cancel is null) return;
                SetAction(On ? Next.Pause : Next.None, On ? "Pause" : BusyKey);
            })
        };

    // ---- lifecycle -------------------------------------------------------------------

    /// <summary>Look at the manifest: offer the right action, and run the updater when asked.</summary>
    public async Task Check()
    {
        SetAction(Next.None, "");
        SetStatus("Connecting");
        Detail = ""; Progress = 0; Raise(nameof(Detail), nameof(Progress));

        try
        {
            Remote = await Updater.FetchManifest(Game.BaseUrl);
        }
        catch (Exception X)
        {
            Log.Error($"{Game.Id} manifest", X);
            Remote = null;
            Raise(nameof(Notes), nameof(VersionText));
            // Offline with files on disk still allows Play with the installed version. With
            // nothing installed, only Retry is offered.
            if (Installed) { SetStatus("Offline", MakeUpdater().Installed()?.Version ?? "?"); SetAction(Next.Play, "Play"); }
            else { SetStatus("ServerDown", X.Message); SetAction(Next.Retry, "Retry"); }
            return;
        }

        // After a successful self-update the launcher quits at once, so this game is never checked
        // against the new manifest in this process.
        if (Game.CarriesLauncher && await Updater.SelfUpdate(Remote, Game.BaseUrl))
        {
            Log.Info($"launcher updated to {Remote.LauncherVersion}");
            App.Quit();
            return;
        }

        Raise(nameof(Notes), nameof(VersionText));
        if (!Installed)
        {
            // The size is shown in MiB. Integer division truncates, so 1,572,864 bytes shows as 1.
            SetStatus("ReadyToInstall", Remote.Files.Sum(F => F.Size) / 1048576);
            SetAction(Next.Install, "Install");
            return;
        }
        // The comparison runs off the UI thread because it may read many files. An outdated
        // install updates without asking.
        if (await Task.Run(() => MakeUpdater().UpToDate(Remote)))
            Ready();
        else
            await Run(false);
    }

    private void Ready()
    {
        SetStatus("UpToDate", Remote!.Version);
        Detail = ""; Progress = 0; Raise(nameof(Detail), nameof(Progress));
        SetAction(Next.Play, "Play");
    }

    /// <summary>Apply <see cref="Remote"/>.</summary>
    public async Task Run(bool Verify)
    {
        // Captured before the run starts, because Installed changes as soon as the first
        // executable lands.
        var Was = Installed;
        Cancel = new CancellationTokenSource();
        // BusyKey is also the label that Downloading restores when a download stops.
        BusyKey = Verify ? "Verifying" : Was ? "Updating" : "Installing";
        SetAction(Next.None, BusyKey);
        // Started anchors the average speed. Resume resets it, so speed and ETA cover only the
        // resumed part.
        Started = DateTime.UtcNow;
        Log.Info($"{Game.Id}: {(Verify ? "verify" : "update")} to {Remote!.Version} in {InstallDir}");
        try
        {
            var U = MakeUpdater();
            await Task.Run(() => U.Update(Remote!, Verify, Cancel.Token));
            // Cleared before Register and Ready so that Idle, CanVerify and CanUninstall already
            // read true when Ready raises them through SetAction.
            Cancel = null;
            WindowsApps.Register(Game, InstallDir, U.Installed());
            Ready();
            Log.Info($"{Game.Id}: up to date ({Remote!.Version})");
            if (!Verify) Notify?.Invoke(Loc.F("NotifUpdated", Game.Name, Remote!.Version));
        }
        catch (Exception X)
        {
            // Cleared first so any Downloading callback still queued on the dispatcher returns
            // early instead of painting Pause over the outcome below.
            Cancel = null;
            if (Pausing && X is OperationCanceledException)
                Log.Info($"{Game.Id}: paused");
            else
                Log.Error($"{Game.Id} update", X);
            Detail = "";
            Raise(nameof(Detail));

            // A cancel counts as a pause only when DoAction set Pausing. CancelUpdate alone ends
            // as Interrupted with Retry, and Pausing is reset only on this path.
            if (X is OperationCanceledException && Pausing)
            { Pausing = false; SetStatus("Paused"); SetAction(Next.Resume, "Resume"); return; }
            else if (X is OperationCanceledException) SetStatus("Interrupted");
            else { RawStatus = X.Message; Raise(nameof(Status)); }
            SetAction(Next.Retry, "Retry");
        }
    }

    public void CancelUpdate() => Cancel?.Cancel();

    private DateTime Started;

    private void OnProgress(long Done, long Total) =>
        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
        {
            // A zero total counts as complete, which avoids dividing by zero.
            Progress = Total > 0 ? (double)Done / Total : 1;
            // The elapsed time is floored at half a second so early ticks don't report a huge
            // speed. For example, 10 MiB after 0.1 s counts as 20 MiB/s, not 100.
            var Run = Math.Max(.5, (DateTime.UtcNow - Started).TotalSeconds);
            var Speed = Done / Run;   // average bytes per second since the run started
            // ETA = bytes left / average speed. For example, 300 MiB left at 5 MiB/s gives 1:00,
            // and 100 minutes left give 1:40:00.
            var Left = Speed > 0 ? TimeSpan.FromSeconds((Total - Done) / Speed) : TimeSpan.Zero;
            var Eta = Speed > 0 && Done < Total
                ? Loc.F("Remaining", Left.TotalHours >= 1 ? (int)Left.TotalHours + Left.ToString(@"\:mm\:ss") : Left.ToString(@"m\:ss")) : "";
            // Shifting by 20 gives whole MiB for the counters, while the speed stays fractional.
            Detail = Loc.F("Progress", Done >> 20, Total >> 20, Speed / 1048576) + Eta;
            Raise(nameof(Progress), nameof(Detail));
        }));

    /// <summary>The tile's main button: advance this game through its states.</summary>
    public async Task DoAction(Window Owner)
    {
        switch (Action)
        {
            case Next.Retry: await Check(); break;
            case Next.Install:
                if (!ChooseFolder(Owner, ForInstall: true)) return;
                await Run(false);
                break;
            case Next.Play: await Play(); break;
            // Pausing must be set before cancelling, because Run's catch uses it to tell a pause
            // from an interruption.
            case Next.Pause: Pausing = true; Cancel?.Cancel(); break;
            case Next.Resume: await Run(false); break;
        }
    }

    private bool Pausing;
    private string BusyKey = "";

    private async Task Play()
    {
        // This disables the button at once so a second click can't start a second launch or update
        // while this one is awaiting.
        SetAction(Next.None, "Play");

        // Bring the install up to date first; a failed fetch leaves the launch as it was.
        try
        {
            var Latest = await Updater.FetchManifest(Game.BaseUrl);
            if (!await Task.Run(() => MakeUpdater().UpToDate(Latest)))
            {
                Remote = Latest;
                Raise(nameof(Notes), nameof(VersionText));
                await Run(false);
                // Run leaves Play as the action only on success. On failure or pause it has
                // already set Retry or Resume, and launching a half-updated install is skipped.
                if (Action != Next.Play) return;
            }
        }
        catch (Exception X)
        {
            Log.Error($"{Game.Id} manifest", X);
        }

        // A missing runtime does not block the launch.
        if (!await Task.Run(() => Prerequisites.EnsureVcRedist(InstallDir)))
            Log.Info("VC++ runtime still missing, starting anyway");

        // Exe comes first from the remote manifest, then from the installed one, and falls back to
        // a fixed name when neither is known, for example after an offline start with no local
        // manifest.
        var Exe = Path.Combine(InstallDir, Remote?.Exe ?? MakeUpdater().Installed()?.Exe ?? "ZalviLio.exe");
        // With no token the game starts with no arguments at all.
        var Args = Account.I.GameToken != null ? $"-RiftToken={Account.I.GameToken}" : "";
        try
        {
            Running = Process.Start(new ProcessStartInfo(Exe, Args) { WorkingDirectory = InstallDir });
        }
        catch (Exception X)
        {
            Log.Error($"{Game.Id} start", X);
            SetStatus("LaunchFailed", X.Message);
            SetAction(Next.Play, "Play");
            return;
        }
        Log.Info($"{Game.Id}: started {Exe}");
        // Exited fires on a thread-pool thread, so the state change and the re-check are
        // marshalled to the UI thread. It is raised once, and not replayed to a handler attached
        // later, so the handler is attached before EnableRaisingEvents lets it fire.
        Running!.Exited += (_, _) => Application.Current.Dispatcher.Invoke(async () =>
        {
            // Running is read before it is nulled, because ExitCode needs the process object.
            Log.Info($"{Game.Id}: exited ({Running!.ExitCode})");
            Running = null;
            GameExited?.Invoke(this);
            // After the game closes the tile checks the manifest again, so an update published
            // meanwhile is picked up.
            await Check();
        });
        Running.EnableRaisingEvents = true;
        SetAction(Next.None, "InGame");
        GameStarted?.Invoke(this);
    }

    /// <summary>
    /// Point the install at a folder. For an install the user is first asked whether to keep
    /// the current spot; picking a non-empty folder without a game in it descends into a
    /// per-game subfolder. Returns false if the user cancels.
    /// </summary>
    public bool ChooseFolder(Window Owner, bool ForInstall)
    {
        using var Dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = Loc.F("FolderDialog", Game.Name),
            SelectedPath = InstallDir,
            ShowNewFolderButton = true
        };

        if (ForInstall)
        {
            var Where = MessageBox.Show(Owner, Loc.F("InstallHere", InstallDir), Game.Name, MessageBoxButton.YesNoCancel);
            if (Where == MessageBoxResult.Cancel) return false;
            // Yes keeps the current InstallDir without showing the dialog or saving a setting.
            if (Where == MessageBoxResult.Yes) return true;
        }

        if (Dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return false;

        var Picked = Dialog.SelectedPath;
        // A folder that already holds an executable is treated as an existing install and used as
        // is. An empty folder is used directly, and any other non-empty folder gets a subfolder
        // named after the game.
        if (!Directory.EnumerateFiles(Picked, "*.exe").Any() && Directory.EnumerateFileSystemEntries(Picked).Any())
            Picked = Path.Combine(Picked, Game.Name);

        Settings.Current.SetInstallDir(Game, Picked);
        Raise(nameof(InstallDir), nameof(Installed));
        return true;
    }

    /// <summary>Delete this game from its folder, then look again so it offers Install.</summary>
    public async Task Uninstall(Window Owner)
    {
        if (MessageBox.Show(Owner, Loc.F("UninstallConfirm", Game.Name, InstallDir),
                Game.Name, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // This blocks the button during the uninstall. Check at the end sets the next action
        // whether or not the uninstall succeeded.
        SetAction(Next.None, "");
        SetStatus("Uninstalling");
        Log.Info($"{Game.Id}: uninstall {InstallDir}");
        try
        {
            var U = MakeUpdater();
            await Task.Run(() => U.Uninstall());
            WindowsApps.Unregister(Game);
            Notify?.Invoke(Loc.F("Uninstalled", Game.Name));
        }
        catch (Exception X)
        {
            Log.Error($"{Game.Id} uninstall", X);
            MessageBox.Show(Owner, X.Message, Game.Name);
        }
        await Check();
    }

    public void OpenFolder()
    {
        if (Directory.Exists(InstallDir)) Process.Start("explorer.exe", InstallDir);
    }

    public void OpenPatchNotes() => Process.Start(new ProcessStartInfo(Game.PatchNotesUrl) { UseShellExecute = true });
}
