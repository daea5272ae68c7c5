using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;

namespace BelsaFen
{
    public class App : Application
    {
        /// <summary>Launcher version, written to the log at start.</summary>
        public const string Version = "1.1.2";

        /// <summary>The launcher's home folder under the local application data folder.
        /// Override with ZALVILIO_HOME to use a different folder.</summary>
        public static readonly string Home =
            Environment.GetEnvironmentVariable("ZALVILIO_HOME") ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalviLio");

        /// <summary>A custom home gets its own mutex and event names, so instances with different
        /// homes do not block each other; the default home keeps the plain names.</summary>
        static readonly string InstanceKey = Environment.GetEnvironmentVariable("ZALVILIO_HOME") == null
            ? "" : "." + Home.ToLowerInvariant().Replace('\\', '_').Replace(':', '_');
        /// <summary>
        /// Deriving the mutex name from the home key means two launchers sharing a home always
        /// contend for one lock. For example, a home of C:\Games\PR yields the key ".c__games_pr".
        /// </summary>
        static readonly string MutexName = "BelsaFen.Single" + InstanceKey;
        static readonly string ShowEventName = "BelsaFen.Show" + InstanceKey;
        static Mutex Single;

        [STAThread]
        public static int Main(string[] Args)
        {
            // Removal is handled before the launcher installs itself or starts its window.
            if (Args.Length > 1 && Args[0] == "--uninstall")
                return UninstallFromWindows(Args[1]);

            // Any other "--" argument that is not a startup flag is a console command.
            if (Args.Length != 0 && Args[0].StartsWith("--") &&
                !new[] {"--here", "--autostart", "--updated"}.Contains(Args[0]))
                return RunCommand(Args);

            Settings.Current.Apply();
            string Exe = Process.GetCurrentProcess().MainModule.FileName;
            // A self-update leaves the previous executable beside the new one as ".old". It cannot
            // be deleted while that process still holds it, so failure is ignored and the delete
            // is retried on the next start.
            try { File.Delete(Exe + ".old"); } catch { }
            // When the launcher copies itself into Home and starts the copy, this process exits.
            // "--here" skips the copy so the launcher runs from wherever it is.
            if (!Args.Contains("--here") && InstallSelf(Exe))
                return 0;

            Single = new Mutex(false, MutexName);
            bool First;
            // After an update the old instance may still hold the mutex while it exits, so the new
            // one waits up to 15 seconds. A normal launch does not wait at all.
            try { First = Single.WaitOne(Args.Contains("--updated") ? TimeSpan.FromSeconds(15) : TimeSpan.Zero); }
            catch (AbandonedMutexException) { First = true; }
            if (!First)
            {
                // Another instance is already running: ask it to show its window and leave.
                try { EventWaitHandle.OpenExisting(ShowEventName).Set(); } catch { }
                return 0;
            }

            AppDomain.CurrentDomain.UnhandledException += (_, E) =>
                Log.Error("unhandled", E.ExceptionObject as Exception ?? new Exception("?"));
            // No DirectX 9 display adapter (restricted VPS / no GPU): force software rendering.
            // Hardware-accelerated effects simply fail to draw there, leaving a blank window.
            if (RenderCapability.Tier >> 16 == 0)
                RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
            Log.Info("launcher " + Version + " started (" + string.Join(" ", Args) + "), render tier " + (RenderCapability.Tier >> 16));

            // Closing the main window does not end the process, which lets it keep running in the
            // tray. Only Quit shuts the process down.
            App Application = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            // Marking UI exceptions as handled keeps the window alive after it logs the error.
            Application.DispatcherUnhandledException += (_, E) => { Log.Error("ui", E.Exception); E.Handled = true; };
            ListenForShow(new MainWindow(Args.Contains("--autostart") && Settings.Current.StartMinimized));
            return Application.Run();
        }

        /// <summary>Command-line use: key generation, publishing a build, and updating an
        /// install folder.</summary>
        static int RunCommand(string[] Args)
        {
            // A GUI process has no console of its own; attach to the parent's so output is visible.
            AttachConsole(-1);
            Settings.Current.Apply();
            try
            {
                // Build tooling.
                if (Args[0] == "--keygen") { Publisher.KeyGen(Args[1]); return 0; }
                // A sixth argument, the notes file, is optional. Fewer than five arguments throws,
                // and that is reported as an ERROR with exit code 1.
                if (Args[0] == "--publish") { Publisher.Run(Args[1], Args[2], Args[3], Args[4], Args.Length > 5 ? Args[5] : null); return 0; }

                if (Args[0] == "--update")
                {
                    // The update command always targets the first defined game.
                    GameDef Game = Games.All[0];
                    Manifest M = Updater.FetchManifest(Game.BaseUrl).GetAwaiter().GetResult();
                    Updater U = new Updater(Args[1], Game.BaseUrl) { Status = Console.WriteLine };
                    U.Progress = (D, T) => { if (D == T) Console.WriteLine("downloaded " + (D >> 20) + " MB"); };
                    // Passing "--verify" anywhere on the command line turns on verification during
                    // the update.
                    U.Update(M, Args.Contains("--verify"), CancellationToken.None).GetAwaiter().GetResult();
                    WindowsApps.Register(Game, Args[1], U.Installed());
                    Console.WriteLine("up to date: " + U.UpToDate(M));
                    return 0;
                }
                // Exit code 2 signals a usage error, matching the unknown-game result of the
                // uninstall command.
                Console.WriteLine("usage: --keygen <private.xml> | --publish <build> <out> <version> <private.xml> [notes.txt] | --update <dir> [--verify]");
                return 2;
            }
            catch (Exception E) { Console.WriteLine("ERROR: " + E); return 1; }
        }

        /// <summary>Called as `BelsaFen.exe --uninstall &lt;game-id&gt;`. Asks for
        /// confirmation, removes the game's files from its install folder and its Windows entry.</summary>
        static int UninstallFromWindows(string GameId)
        {
            GameDef Game = Games.All.FirstOrDefault(G => G.Id == GameId);
            if (Game == null) return 2;

            // The install folder comes from settings for this game, so removal acts on the folder
            // the user chose.
            string Folder = Settings.Current.InstallDir(Game);
            if (MessageBox.Show(Loc.F("UninstallConfirm", Game.Name, Folder), Game.Name,
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return 1;
            try
            {
                new Updater(Folder, Game.BaseUrl).Uninstall();
                // Remove the Windows entry too, so it does not point at files that are gone.
                WindowsApps.Unregister(Game);
                Log.Info(Game.Id + ": uninstalled from Windows (" + Folder + ")");
                MessageBox.Show(Loc.F("Uninstalled", Game.Name), Game.Name);
                return 0;
            }
            catch (Exception E)
            {
                Log.Error(Game.Id + " uninstall", E);
                MessageBox.Show(E.Message, Game.Name);
                return 1;
            }
        }

        /// <summary>Shows the running window whenever a second launch signals the show event.</summary>
        static void ListenForShow(MainWindow Window)
        {
            // The event is auto-reset, so each Set from a second launch wakes this loop exactly
            // once.
            EventWaitHandle Show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
            new Thread(() =>
            {
                while (Show.WaitOne())
                    Window.Dispatcher.BeginInvoke((Action)Window.ShowFromTray);
            })
            { IsBackground = true }.Start();
        }

        public static bool Quitting { get; private set; }
        public static void Quit()
        {
            Quitting = true;
            Log.Info("launcher quit");
            Application.Current.Shutdown();
        }

        [DllImport("kernel32.dll")] static extern bool AttachConsole(int Pid);

        static bool InstallSelf(string Exe)
        {
            string Target = Path.Combine(Home, "BelsaFen.exe");
            // If the process is already running from the target, it must not copy over itself.
            if (string.Equals(Path.GetFullPath(Exe), Path.GetFullPath(Target), StringComparison.OrdinalIgnoreCase))
                return false;
            try
            {
                Directory.CreateDirectory(Home);
                // Overwriting the target lets a newer downloaded launcher replace the installed
                // one.
                File.Copy(Exe, Target, true);
                Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ZalviLio.lnk"), Target);
                Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "ZalviLio.lnk"), Target);
                Process.Start(Target);
                return true;
            }
            catch { return false; }
        }

        static void Shortcut(string Lnk, string Target)
        {
            // Shortcuts are created through the Windows Script Host COM object, using late
            // binding.
            dynamic Shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic S = Shell.CreateShortcut(Lnk);
            S.TargetPath = Target; S.WorkingDirectory = Path.GetDirectoryName(Target); S.Description = "ZalviLio";
            S.Save();
        }
    }
}
