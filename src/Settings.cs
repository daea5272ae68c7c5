/*
 * Loads preferences once into the static Current from a JSON file under App.Home, falling back to
 * defaults when the file is missing or cannot be read or parsed. On first load it also takes an
 * install directory from the older plain-text file. Save does three things in order: it pushes the
 * download cap to Updater, writes the JSON file, then syncs the per-user Windows Run entry.
 * Install directories are looked up by game id, with a per-game folder under App.Home as the
 * fallback.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;

namespace BelsaFen
{
    /// <summary>Preferences shown in the settings tab.</summary>
    [DataContract]
    public class Settings
    {
        [DataMember] public string Language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "fr" ? "fr" : "en";
        [DataMember] public bool StartWithWindows;
        [DataMember] public bool StartMinimized = true;
        [DataMember] public bool CloseToTray = true;
        [DataMember] public OnGameLaunch WhenPlaying = OnGameLaunch.Tray;
        [DataMember] public bool Notifications = true;
        [DataMember] public string LastGame;
        /// <summary>Where each game is installed (or will be downloaded), by game id.</summary>
        [DataMember] public Dictionary<string, string> InstallDirs = new Dictionary<string, string>();
        /// <summary>Download speed cap in MB/s, 0 for unlimited.</summary>
        [DataMember] public int DownloadLimitMBps;

        /// <summary>
        /// Data contract deserialization creates the object without running field initializers, so
        /// this repeats them; any member missing from the file keeps the value set here.
        /// </summary>
        [OnDeserializing]
        private void Defaults(StreamingContext Context)
        {
            Language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "fr" ? "fr" : "en";
            // StartWithWindows, LastGame and DownloadLimitMBps keep their type defaults (false,
            // null, 0), which match their initializers.
            StartMinimized = CloseToTray = Notifications = true;
            WhenPlaying = OnGameLaunch.Tray;
            InstallDirs = new Dictionary<string, string>();
        }

        /// <summary>
        /// Built on first use of the class; Load swallows read and parse failures, so Current is
        /// never left unset by a bad file.
        /// </summary>
        public static Settings Current { get; private set; } = Load();

        private static string PathOf => Path.Combine(App.Home, "settings.json");

        private static Settings Load()
        {
            Settings S;
            // A missing file, unreadable bytes or malformed JSON all end in a fresh default
            // instance, with no error logged.
            try { S = Json.Read<Settings>(File.ReadAllBytes(PathOf)); }
            catch { S = new Settings(); }
            // A file that stores null for the dictionary would otherwise leave it null and break
            // every later lookup.
            S.InstallDirs = S.InstallDirs ?? new Dictionary<string, string>();
            // The old launcher recorded the install directory in a plain text file.
            string Old = Path.Combine(App.Home, "launcher.cfg");
            // The legacy path is used only when no "zalvilio" entry exists, so a directory chosen
            // since then wins; the imported value stays in memory until the next Save.
            if (!S.InstallDirs.ContainsKey("zalvilio") && File.Exists(Old))
            {
                try
                {
                    string Dir = File.ReadAllText(Old).Trim();
                    // A file holding only whitespace trims to empty and is ignored.
                    if (Dir.Length > 0) S.InstallDirs["zalvilio"] = Dir;
                }
                catch { }
            }
            return S;
        }

        public void Apply()
        {
            // Uses binary megabytes: 5 gives 5 × 1024 × 1024 = 5,242,880 bytes per second, and 0
            // gives 0, which is documented as unlimited.
            Updater.LimitBytesPerSec = DownloadLimitMBps * 1024.0 * 1024.0;
        }

        public void Save()
        {
            // Runs before the write, so a new cap takes effect even if saving fails; a failed
            // write is only logged, and the registry step still runs.
            Apply();
            try
            {
                Directory.CreateDirectory(App.Home);
                File.WriteAllBytes(PathOf, Json.Write(this));
            }
            catch (Exception E) { Log.Error("settings save", E); }
            ApplyStartWithWindows();
        }

        public string InstallDir(GameDef Game)
        {
            // An empty or whitespace entry counts as unset and falls back to the game's default
            // folder under App.Home.
            return InstallDirs.TryGetValue(Game.Id, out string Dir) && !string.IsNullOrWhiteSpace(Dir)
                ? Dir : Path.Combine(App.Home, Game.DefaultFolder);
        }

        public void SetInstallDir(GameDef Game, string Dir)
        {
            InstallDirs[Game.Id] = Dir;
            // Saving here also re-applies the download cap and the autostart entry.
            Save();
        }

        private void ApplyStartWithWindows()
        {
            try
            {
                // Opened writable under the current user, so no elevation is involved; any failure
                // here is logged by the catch below.
                using (RegistryKey K = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                {
                    // Writes the quoted exe path plus --autostart; when unchecked, the value is
                    // removed only if present, because DeleteValue throws for a missing name.
                    if (StartWithWindows)
                        K.SetValue("BelsaFen", "\"" + Path.Combine(App.Home, "BelsaFen.exe") + "\" --autostart");
                    else if (K.GetValue("BelsaFen") != null)
                        K.DeleteValue("BelsaFen");
                }
            }
            catch (Exception E) { Log.Error("autostart", E); }
        }
    }
}
