/*
 * Builds the launcher's support page and the diagnostic report a player can send with a support
 * request. RefreshStatus probes three service endpoints in parallel and stores the results in
 * Last, and Fill turns them into localized rows and raises change notifications; Fill also runs
 * again whenever the language changes. Diagnostic collects OS, CPU, RAM, GPU, runtime and per-game
 * install details and appends masked log tails, and Send posts the report through Account.
 * WindowsApps writes or removes the per-user uninstall entry for a game. Prerequisites checks for
 * the VC++ x64 runtime and runs the bundled installer when it is missing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace BelsaFen
{
    public enum OnGameLaunch { Tray, Close, Keep }

    /// <summary>
    /// Exposes the support page's bindable state through the single instance I, which the private
    /// constructor enforces.
    /// </summary>
    public class Support : System.ComponentModel.INotifyPropertyChanged
    {
        public static readonly Support I = new Support();
        /// <summary>
        /// One client is shared by every probe; a request still pending after 6 seconds throws and
        /// so counts as down.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
        static readonly string GameLog = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), @"Protocol_FPS\Saved\Logs\Protocol_FPS.log");
        /// <summary>
        /// Keeps the matched prefix in group 1 and replaces only the value that follows it,
        /// stopping at whitespace, a quote or an ampersand.
        /// </summary>
        static readonly Regex Secrets = new Regex(@"(RiftToken=|Token=|Bearer\s+|""token""\s*:\s*"")[^\s""&]+",
            RegexOptions.IgnoreCase);

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public class FaqItem { public string Q { get; set; } public string A { get; set; } }
        /// <summary>
        /// The list is rebuilt on every read, so a Faq change notification re-reads the seven
        /// question-and-answer pairs in the current language.
        /// </summary>
        public List<FaqItem> Faq { get { return Enumerable.Range(1, 7).Select(N => new FaqItem
        {
            Q = Loc.T("Faq" + N + "Q"), A = Loc.T("Faq" + N + "A")
        }).ToList(); } }

        public List<ServiceRow> Services { get; private set; } = new List<ServiceRow>();
        /// <summary>
        /// Starts true, so the page shows servers up until the first refresh finishes.
        /// </summary>
        public bool AllUp { get; private set; } = true;
        public System.Windows.Media.Brush StatusDot
        { get { return Social.BrushOf(AllUp ? "online" : "offline"); } }
        public string StatusText { get { return Loc.T(AllUp ? "ServersUp" : "ServersDown"); } }

        (string Key, bool Up, long Ms)[] Last = new (string, bool, long)[0];

        /// <summary>
        /// Subscribing to language changes lets Fill re-localize the rows from the cached results
        /// without probing again.
        /// </summary>
        Support() { Loc.I.PropertyChanged += (_, __) => Fill(); }

        // One anonymous HTTP GET. Anything but success — including a TLS error or a refused
        // connection — reads as down.
        static async Task<(bool Up, long Ms)> Probe(string Url)
        {
            Stopwatch Watch = Stopwatch.StartNew();
            try
            {
                // Adds a tick-based query value, with "?" or "&" depending on whether the URL
                // already has a query, so every probe is a fresh request.
                using (HttpResponseMessage Response = await Http.GetAsync(Url + (Url.Contains("?") ? "&" : "?")
                    + "t=" + DateTime.UtcNow.Ticks))
                { return (Response.IsSuccessStatusCode, Watch.ElapsedMilliseconds); }
            }
            catch { return (false, Watch.ElapsedMilliseconds); }
        }

        /// <summary>
        /// The probes run at the same time and Task.WhenAll keeps the input order, so the rows
        /// always appear as accounts, updates, then site.
        /// </summary>
        public async Task RefreshStatus()
        {
            (string Key, bool Up, long Ms)[] Done = await Task.WhenAll(new (string, string)[]
            {
                ("SvcAccounts", Account.Api + "/health"), ("SvcUpdates", Updater.Root + "manifest.json"),
                ("SvcSite", News.Site)
            }.Select(async C => { (bool Up, long Ms) = await Probe(C.Item2); return (C.Item1, Up, Ms); }));
            // Assigns the whole array at once, so Fill reads either the previous result set or the
            // new one.
            Last = Done;
            Fill();
        }

        /// <summary>
        /// Both RefreshStatus and a language change call this method, and it reads only Last.
        /// </summary>
        void Fill()
        {
            Services = Last.Select(R => new ServiceRow
            {
                Name = Loc.T(R.Key), State = R.Up ? Loc.F("SvcUp", R.Ms) : Loc.T("SvcDown"),
                Dot = Social.BrushOf(R.Up ? "online" : "offline")
            }).ToList();
            // With no results yet Last is empty, and All returns true, so the page still shows
            // servers up.
            AllUp = Last.All(R => R.Up);
            foreach (string Changed in new[] { "Services", "AllUp", "StatusDot", "StatusText", "Faq" })
                if (PropertyChanged != null) PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(Changed));
        }

        /// <summary>
        /// GlobalMemoryStatusEx expects a length of 64 bytes: two 4-byte fields plus seven 8-byte
        /// fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        class MEMORYSTATUSEX
        { public uint Length = 64; public uint Load; public ulong Total; public ulong Avail;
          public ulong TotalPage; public ulong AvailPage; public ulong TotalVirtual; public ulong AvailVirtual;
          public ulong AvailExtended; }
        [DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx")]
        static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX Status);

        /// <summary>
        /// Reads the 64-bit registry view even from a 32-bit process, and returns null when the key
        /// or value is missing or the read throws.
        /// </summary>
        static string Reg(string Path, string Name)
        {
            try
            {
                using (Microsoft.Win32.RegistryKey Key = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).OpenSubKey(Path))
                { return Key == null ? null : Key.GetValue(Name) == null ? null : Key.GetValue(Name).ToString(); }
            }
            catch { return null; }
        }

        static string Gpu()
        {
            try
            {
                // Joins every video adapter as "Name (DriverVersion)" with " / " between them, and
                // returns "?" if the WMI query fails.
                using (ManagementObjectSearcher S = new ManagementObjectSearcher(
                    "SELECT Name, DriverVersion FROM Win32_VideoController"))
                    return string.Join(" / ", S.Get().Cast<ManagementObject>()
                        .Select(O => string.Format("{0} ({1})", O["Name"], O["DriverVersion"])));
            }
            catch { return "?"; }
        }

        // A token must never be in an attachment.
        public static string Mask(string Text) { return Secrets.Replace(Text, "$1<hidden>"); }

        /// <summary>
        /// Returns the last Lines lines of a file with each line cut to 400 characters and secrets
        /// masked, or a localized placeholder if the file can't be read.
        /// </summary>
        static string Tail(string File, int Lines)
        {
            try
            {
                // Sharing ReadWrite and Delete lets the file be read while another process still
                // holds it open for writing.
                using (FileStream Stream = new FileStream(File, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader Reader = new StreamReader(Stream))
                {
                    string[] All = Reader.ReadToEnd().Split('\n');
                    // For example, a 100-line file with Lines = 60 skips the first 40 lines, and a
                    // file shorter than Lines is returned whole.
                    return Mask(string.Join("\n", All.Skip(Math.Max(0, All.Length - Lines))
                        .Select(L => L.Length > 400 ? L.Substring(0, 400) + "…" : L)));
                }
            }
            catch { return "(" + Loc.T("NoLog") + ")"; }
        }

        public static string Diagnostic(IEnumerable<GameSession> Sessions)
        {
            StringBuilder Text = new StringBuilder();
            // The struct's Length starts at 64 and is passed in as required; if the call fails,
            // Total and Avail stay 0.
            MEMORYSTATUSEX Memory = new MEMORYSTATUSEX(); GlobalMemoryStatusEx(Memory);
            Text.AppendLine(string.Format("Launcher {0} · {1:yyyy-MM-dd HH:mm} · {2}",
                App.Version, DateTime.Now, Settings.Current.Language));
            Text.AppendLine(string.Format("OS: {0} {1} ({2}, {3} bit)",
                Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName"),
                Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion"),
                Environment.OSVersion.Version, Environment.Is64BitOperatingSystem ? 64 : 32));
            Text.AppendLine(string.Format("CPU: {0} · {1} threads",
                Reg(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString")?.Trim(),
                Environment.ProcessorCount));
            // Shifting right by 30 gives whole GiB rounded down, so 17,179,869,184 bytes prints as
            // 16.
            Text.AppendLine(string.Format("RAM: {0} GB ({1} GB free)",
                Memory.Total >> 30, Memory.Avail >> 30));
            // WPF keeps the rendering tier in the high word, so shifting by 16 gives 0, 1 or 2.
            Text.AppendLine(string.Format("GPU: {0} · WPF render tier {1}", Gpu(),
                System.Windows.Media.RenderCapability.Tier >> 16));
            Text.AppendLine("VC++ x64 runtime: " + (Prerequisites.VcRedistInstalled() ? "yes" : "NO"));
            Text.AppendLine("Signed in: " + (Account.I.LoggedIn ? "yes" : "no"));
            foreach (GameSession Session in Sessions)
            {
                // Free stays 0 if the drive can't be queried, and it is shown in decimal GB (1e9
                // bytes), unlike the RAM line.
                string Drive = Path.GetPathRoot(Path.GetFullPath(Session.InstallDir)); long Free = 0;
                try { Free = new DriveInfo(Drive).AvailableFreeSpace; } catch { }
                Text.AppendLine(string.Format("{0}: {1} · {2} · {3:0.0} GB free on {4} · {5}",
                    Session.Game.Name, Session.InstalledInfo, Session.InstallDir,
                    Free / 1e9, Drive, Session.Status));
            }
            Text.AppendLine().AppendLine("--- launcher.log (end) ---")
                .AppendLine(Tail(Path.Combine(Log.Folder, "launcher.log"), 60));
            Text.AppendLine().AppendLine("--- game log (end) ---").AppendLine(Tail(GameLog, 120));
            // Caps the report at 50,000 characters, so a large log tail is cut off at the end.
            return Text.Length <= 50000 ? Text.ToString() : Text.ToString(0, 50000);
        }

        public async Task<(string Error, long Number)> Send(string Category, string Text, string DiagnosticText)
        {
            try
            {
                // Builds the JSON by hand, passing each value through Account.Quote, and leaves
                // out the diagnostic field when no report is attached.
                string Body = "{\"category\":" + Account.Quote(Category) + ",\"text\":" + Account.Quote(Text.Trim())
                    + (DiagnosticText != null ? ",\"diagnostic\":" + Account.Quote(DiagnosticText) : "") + "}";
                (int Status, string Payload) = await Account.I.Call(HttpMethod.Post, "/support/report", Body);
                // Only 201 counts as success; any other status returns an error text and number 0.
                if (Status == 201) { long Id = Account.Parse<SupportReply>(Payload).Id; Log.Info("support report #" + Id + " sent"); return (null, Id); }
                // A 400 is shown as the report being too short, and any other status text comes
                // from Account.ErrorText.
                return (Status == 400 ? Loc.T("ReportTooShort") : Account.ErrorText(Status, Payload), 0);
            }
            catch (Exception Error) { Log.Error("support report", Error); return (Loc.T("ErrOffline"), 0); }
        }
    }

    // Registers the installed game in "Apps & features" so it uninstalls like anything else.
    // Stored under HKCU.
    static class WindowsApps
    {
        static string KeyPath(GameDef Game)
        { return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BelsaFen." + Game.Id; }

        public static void Register(GameDef Game, string Dir, Manifest Installed)
        {
            try
            {
                using (Microsoft.Win32.RegistryKey Key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(KeyPath(Game)))
                {
                    Key.SetValue("DisplayName", Game.Name);
                    Key.SetValue("DisplayVersion", Installed.Version ?? "");
                    Key.SetValue("Publisher", "ZalviLio");
                    Key.SetValue("DisplayIcon", Path.Combine(Dir, Installed.Exe ?? ""));
                    Key.SetValue("InstallLocation", Dir);
                    // EstimatedSize is in KB and capped to fit a DWORD; a 3 GiB manifest gives
                    // 3,221,225,472 / 1024 = 3,145,728.
                    Key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue,
                        Installed.Files.Count == 0 ? 0 : SizeOf(Installed) / 1024), Microsoft.Win32.RegistryValueKind.DWord);
                    // The uninstall entry runs the launcher from App.Home with --uninstall and the
                    // game id.
                    Key.SetValue("UninstallString", "\"" + Path.Combine(App.Home, "BelsaFen.exe")
                        + "\" --uninstall " + Game.Id);
                    // Setting NoModify and NoRepair to 1 leaves Windows with only an Uninstall
                    // action for this entry.
                    Key.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
                    Key.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
                }
            }
            catch (Exception Error) { Log.Error("apps entry", Error); }
        }

        public static void Unregister(GameDef Game)
        {
            // Passing false means a missing key is not an error, so calling Unregister twice is
            // harmless.
            try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(KeyPath(Game), false); }
            catch (Exception Error) { Log.Error("apps entry", Error); }
        }

        static long SizeOf(Manifest M) { long Total = 0; foreach (FileEntry F in M.Files) Total += F.Size; return Total; }
    }

    // The VC++ 2015-2022 x64 redistributable is shipped with the game and runs silently, elevated.
    static class Prerequisites
    {
        /// <summary>
        /// The runtime counts as present only when the Installed value is a DWORD equal to 1; any
        /// read error gives false.
        /// </summary>
        public static bool VcRedistInstalled()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey Base = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                using (Microsoft.Win32.RegistryKey Key = Base.OpenSubKey(
                    @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
                    return Key != null && Key.GetValue("Installed") is int
                        && (int)Key.GetValue("Installed") == 1;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns true at once if the runtime is already present, and false if the game folder has
        /// no bundled installer.
        /// </summary>
        public static bool EnsureVcRedist(string GameDir)
        {
            if (VcRedistInstalled()) return true;
            string Redist = Path.Combine(GameDir, @"Engine\Extras\Redist\en-us\vc_redist.x64.exe");
            if (!File.Exists(Redist)) return false;
            try
            {
                Log.Info("installing the VC++ runtime");
                ProcessStartInfo Info = new ProcessStartInfo(Redist, "/install /quiet /norestart");
                // Runas needs shell execute and shows an elevation prompt; declining it throws,
                // and the catch below logs the error.
                Info.Verb = "runas"; Info.UseShellExecute = true;
                using (Process Run = Process.Start(Info)) Run.WaitForExit();
            }
            catch (Exception Error) { Log.Error("vc_redist", Error); }
            // Checks the registry again instead of trusting the installer's exit, so a cancelled
            // or failed install returns false.
            return VcRedistInstalled();
        }
    }
}
