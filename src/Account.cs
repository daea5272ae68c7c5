/*
 * Keeps the player's signed-in account as one shared, bindable object for the launcher. At
 * start-up a session is read from a per-user encrypted file or, failing that, from the game's
 * settings INI. Sign-in, refresh, avatar and password requests go through Call with a bearer
 * token, and ErrorText turns server error codes into localized text. Each wallet reply is kept in
 * Last and turned by Fill into display strings, rank rows and avatar choices, after which every
 * bound property is raised. A 401 or 403 on the wallet clears the token, the profile and the saved
 * file, while a network failure keeps what was shown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace BelsaFen
{
    // Wire shape of the server's answer to every account endpoint we use. Field
    // names follow the JSON keys, which is what the server sends and expects.
    [DataContract] class Rating { [DataMember(Name = "mmr")] public int Mmr; [DataMember(Name = "played")] public int Played; [DataMember(Name = "rank")] public string Rank; }
    /// <summary>
    /// Mmr is keyed by mode id and is read in the simple dictionary format set in Parse, so the
    /// JSON object's keys become the dictionary keys.
    /// </summary>
    [DataContract] class Profile { [DataMember(Name = "level")] public int Level; [DataMember(Name = "xpInLevel")] public int XpInLevel; [DataMember(Name = "xpForNext")] public int XpForNext; [DataMember(Name = "mmr")] public Dictionary<string, Rating> Mmr; }
    /// <summary>
    /// The body of both the wallet and the avatar replies, which Fill renders.
    /// </summary>
    [DataContract] class WalletReply { [DataMember(Name = "coins")] public int Coins; [DataMember(Name = "profile")] public Profile Profile; [DataMember(Name = "avatar")] public string Avatar; }
    /// <summary>
    /// Also used by ErrorText to read the "error" key from any failing response.
    /// </summary>
    [DataContract] class LoginReply { [DataMember(Name = "token")] public string Token; [DataMember(Name = "username")] public string Username; [DataMember(Name = "error")] public string Error; }

    // One rank line as the launcher page renders it.
    public class RankRow { public string Mode { get; set; } public string RankName { get; set; } public string Icon { get; set; } public string Mmr { get; set; } }

    /// <summary>
    /// Fill sets Selected only on the id equal to the current Avatar.
    /// </summary>
    public class AvatarChoice { public string Id { get; set; } public string Url { get; set; } public bool Selected { get; set; } }

    // The player's ZalviLio account.
    public class Account : INotifyPropertyChanged
    {
        /// <summary>
        /// The single shared instance; the constructor is private.
        /// </summary>
        public static readonly Account I = new Account();
        private static readonly string RankIcons = News.Site + "ranks/";
        internal static readonly string AvatarBase = News.Site + "avatars/";
        /// <summary>
        /// Base of every URL built in Call; the environment variable replaces the default when it
        /// is set.
        /// </summary>
        internal static readonly string Api = Environment.GetEnvironmentVariable("ZALVILIO_API") ?? "https://203.0.113.10:8080";
        /// <summary>
        /// One client shared by all requests; a request that takes longer than ten seconds throws,
        /// and the action methods report that as offline.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        // The session survives a launcher restart.
        private static readonly string SessionFile = Path.Combine(App.Home, "session.dat");
        // Where the game writes its own settings, the same file it reads the login from.
        private static readonly string GameSettings = Environment.GetEnvironmentVariable("ZALVILIO_HOME") != null
            ? Path.Combine(App.Home, "GameUserSettings.ini")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                           @"Protocol_FPS\Saved\Config\Windows\GameUserSettings.ini");

        public event PropertyChangedEventHandler PropertyChanged;

        // Non-null while a token is held; null means signed out.
        private string Token;
        public string Username { get; private set; }
        // The latest payload, kept so a language switch can rewrite the labels there
        // and then without a fresh round trip.
        private WalletReply Last;
        /// <summary>
        /// Both flags derive from Token and are raised together, so a binding can show either state
        /// without a converter.
        /// </summary>
        public bool LoggedIn { get { return Token != null; } }
        public bool LoggedOut { get { return Token == null; } }
        /// <summary>
        /// For example "bob" gives "BO", "x" gives "X", and null or empty gives "?".
        /// </summary>
        public string Initials { get { return Username == null || Username.Length == 0 ? "?" : Username.Substring(0, Math.Min(2, Username.Length)).ToUpperInvariant(); } }
        public int Level { get; private set; }
        public double LevelProgress { get; private set; }
        public string LevelText { get; private set; } = "";
        public string Coins { get; private set; } = "";
        public List<RankRow> Ranks { get; private set; } = new List<RankRow>();
        public string Avatar { get; private set; }
        /// <summary>
        /// For example, Avatar "fox" yields AvatarBase + "fox.png".
        /// </summary>
        public string AvatarUrl { get { return Avatar == null ? null : AvatarBase + Avatar + ".png"; } }
        public List<AvatarChoice> Avatars { get; private set; } = new List<AvatarChoice>();
        /// <summary>
        /// Stays empty until LoadAvatars succeeds, and while it is empty Fill builds no choices.
        /// </summary>
        private List<string> AvatarIds = new List<string>();

        /// <summary>
        /// A language change re-renders the labels only once a payload has arrived; the singleton
        /// subscribes once and never unsubscribes.
        /// </summary>
        private Account() { Loc.I.PropertyChanged += (_, __) => { if (Last != null) Fill(Last); }; }

        private void Raise(params string[] Names) { foreach (string N in Names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(N)); }
        /// <summary>
        /// Fill and Forget touch most properties, so they raise all of them in one pass.
        /// </summary>
        private void RaiseAll() => Raise("Username", "LoggedIn", "LoggedOut", "Initials", "Level", "LevelProgress", "LevelText", "Coins", "Ranks", "Avatar", "AvatarUrl", "Avatars");

        // Null when signed out.
        public string GameToken { get { return Token; } }

        // ---- Session ----

        // Start-up: known identity first, then anything the game signed in with.
        public async Task Restore()
        {
            (string User, string Token)? Saved = LoadSaved() ?? FromGame();
            // Without a stored session the account stays signed out and no request is made.
            if (Saved == null) return;
            // The token must be set before Refresh because Call attaches it. A refused token makes
            // Refresh clear the state and return false, so nothing is saved. A network failure
            // returns true and keeps the session.
            Token = Saved.Value.Token; Username = Saved.Value.User;
            if (!await Refresh()) return;
            // Copies a login taken from the game into the session file, so the next start finds it
            // there.
            Save();
            Log.Info("account: session restored for " + Username);
        }

        // Token lives in its own file, encrypted for the current Windows user.
        private (string User, string Token)? LoadSaved()
        {
            try
            {
                // The file holds "user\ntoken" in UTF-8, protected with DPAPI for the current
                // user. A missing file, another user's data or damaged bytes throw, which ends in
                // null.
                string[] Parts = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(SessionFile), null, DataProtectionScope.CurrentUser)).Split('\n');
                // The file must split into exactly two parts with a non-empty token. For example
                // "bob\nabc" gives ("bob", "abc"), while a name containing a newline splits into
                // three parts and is rejected.
                return Parts.Length == 2 && Parts[1].Length > 0 ? (Parts[0], Parts[1]) : ((string, string)?)null;
            }
            catch { return null; }
        }

        private static (string User, string Token)? FromGame()
        {
            try
            {
                string Section = null, User = null, Token = null;
                foreach (string Line in File.ReadAllLines(GameSettings))
                {
                    // A line starting with "[" sets the current section to its text with brackets
                    // and spaces trimmed, and only keys inside the account section are read.
                    if (Line.StartsWith("[")) { Section = Line.Trim('[', ']', ' '); continue; }
                    if (Section != "ZalviLio.Account") continue;
                    // 9 and 6 are the lengths of "UserName=" and "Token=". A repeated key
                    // overwrites the earlier value.
                    if (Line.StartsWith("UserName=")) User = Line.Substring(9).Trim();
                    else if (Line.StartsWith("Token=")) Token = Line.Substring(6).Trim();
                }
                // Both values are required. A missing or unreadable file also ends in null.
                return string.IsNullOrEmpty(User) || string.IsNullOrEmpty(Token) ? ((string, string)?)null : (User, Token);
            }
            catch { return null; }
        }

        private void Save()
        {
            try
            {
                // Creates the home folder on the first save. A failure is only logged, and the
                // session stays in memory.
                Directory.CreateDirectory(App.Home);
                File.WriteAllBytes(SessionFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(Username + "\n" + Token), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception E) { Log.Error("account save", E); }
        }

        private void Forget()
        {
            // Clearing Last too keeps a later language switch from re-rendering the old account.
            Token = null; Username = null; Last = null;
            Level = 0; LevelProgress = 0; LevelText = ""; Coins = ""; Ranks = new List<RankRow>();
            Avatar = null; Avatars = new List<AvatarChoice>();
            // A file that is not there does not make Delete throw, and any other error is ignored,
            // so sign-out always completes in memory.
            try { File.Delete(SessionFile); } catch { }
            RaiseAll();
        }

        // ---- HTTP ----

        internal static T Parse<T>(string Json)
        {
            // With the defaults a dictionary goes as an array of key/value pairs,
            // which is not what the server sends; simple format is the plain object.
            DataContractJsonSerializer S = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
            using (MemoryStream M = new MemoryStream(Encoding.UTF8.GetBytes(Json))) return (T)S.ReadObject(M);
        }

        internal async Task<(int Code, string Body)> Call(HttpMethod Method, string Path, string JsonBody = null)
        {
            // Path is appended to Api as it is, so every caller passes it with a leading "/".
            HttpRequestMessage R = new HttpRequestMessage(Method, Api + Path);
            // The bearer header is sent only while a token is held, so a login or register request
            // made while signed out goes without one.
            if (Token != null) R.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
            if (JsonBody != null) R.Content = new StringContent(JsonBody, Encoding.UTF8, "application/json");
            // A non-success status does not throw; the caller gets the code and the body.
            // Transport errors and timeouts do throw and are left to the caller.
            using (HttpResponseMessage Answer = await Http.SendAsync(R))
            {
                string Body = await Answer.Content.ReadAsStringAsync();
                return ((int)Answer.StatusCode, Body);
            }
        }

        // JSON string literal.
        internal static string Quote(string S)
        {
            StringBuilder B = new StringBuilder("\"");
            foreach (char C in S)
            {
                if (C == '"' || C == '\\') B.Append('\\').Append(C);
                else if (C == '\n') B.Append("\\n");
                else if (C == '\r') B.Append("\\r");
                else if (C == '\t') B.Append("\\t");
                else if (C < ' ') B.Append("\\u").Append(((int)C).ToString("x4"));
                else B.Append(C);
            }
            return B.Append('"').ToString();
        }

        internal static string ErrorText(int Code, string Body)
        {
            string Err = null;
            // A body that is not JSON, or has no "error" key, leaves Err null and falls to the
            // default.
            try { Err = Parse<LoginReply>(Body).Error; } catch { }
            switch (Err)
            {
                case "invalid_credentials": return Loc.T("ErrCredentials");
                case "banned": return Loc.T("ErrBanned");
                case "username_taken": return Loc.T("ErrTaken");
                case "invalid_username": return Loc.T("ErrUsername");
                case "invalid_password": return Loc.T("ErrPassword");
                case "wrong_password": return Loc.T("ErrWrongPassword");
                case "too_many_requests": case "chat_rate_limited": return Loc.T("ErrTooMany");
                case "user_not_found": return Loc.T("ErrUserNotFound");
                case "cannot_whisper_self": case "cannot_friend_self": case "cannot_invite_self": return Loc.T("ErrSelf");
                case "already_friends": return Loc.T("ErrAlreadyFriends");
                case "request_already_sent": return Loc.T("ErrRequestSent");
                case "blocked": return Loc.T("ErrBlocked");
                case "not_friends": return Loc.T("ErrNotFriends");
                case "target_offline": return Loc.T("ErrOfflineFriend");
                case "party_full": return Loc.T("ErrPartyFull");
                case "already_in_party": return Loc.T("ErrInParty");
                case "no_pending_invite": case "party_unavailable": return Loc.T("ErrInviteGone");
                // For example, a 500 with an HTML body gives ErrServer formatted with 500.
                default: return Loc.F("ErrServer", Code);
            }
        }

        // ---- Actions ----

        public async Task<string> SignIn(string User, string Password, bool Register)
        {
            try
            {
                // The body is built by hand, and Quote keeps the typed text inside single JSON
                // strings.
                string Body = "{\"username\":" + Quote(User) + ",\"password\":" + Quote(Password) + "}";
                (int Code, string Json) = await Call(HttpMethod.Post, Register ? "/register" : "/login", Body);
                if (Code < 200 || Code >= 300) return ErrorText(Code, Json);
                LoginReply L = Parse<LoginReply>(Json);
                // A 2xx reply without a token counts as a failure, which usually shows as the
                // generic server error with that code.
                if (string.IsNullOrEmpty(L.Token)) return ErrorText(Code, Json);
                // The server's spelling of the name is preferred over the typed one. Saving before
                // Refresh keeps the session even if the refresh fails.
                Token = L.Token; Username = L.Username ?? User; Save();
                Log.Info("account: signed in as " + Username);
                // The refresh result is ignored; sign-in reports success as soon as a token is
                // held.
                await Refresh();
                return null;
            }
            catch (Exception E)
            {
                Log.Error("account sign in", E);
                // Any exception here, whether network, timeout or unparsable JSON, is reported as
                // offline.
                return Loc.T("ErrOffline");
            }
        }

        public async Task SignOut()
        {
            // Logging out on the server is best effort, and its failure still lets the local
            // sign-out run.
            try { if (Token != null) await Call(HttpMethod.Post, "/logout", "{}"); } catch { }
            Log.Info("account: signed out");
            Forget();
        }

        // Pull the server's record. Returns false when the token no longer opens it,
        // which only happens once it has been refused; a network failure keeps the
        // session and whatever was shown last.
        public async Task<bool> Refresh()
        {
            if (Token == null) return false;
            try
            {
                (int Code, string Json) = await Call(HttpMethod.Get, "/wallet");
                if (Code == 401 || Code == 403) { Log.Info("account: session expired"); Forget(); return false; }
                // Any other non-200 code keeps the session and leaves the shown values unchanged.
                if (Code != 200) return true;
                Last = Parse<WalletReply>(Json);
                Fill(Last);
                return true;
            }
            catch (Exception E)
            {
                Log.Error("account refresh", E);
                // Raising here lets bindings redraw from the values already held.
                RaiseAll();
                return true;
            }
        }

        private void Fill(WalletReply W)
        {
            Profile P = W.Profile;
            // An empty avatar string counts as none.
            Avatar = string.IsNullOrEmpty(W.Avatar) ? null : W.Avatar;
            // Rebuilt on every Fill so that Selected follows the current avatar.
            Avatars = AvatarIds.Select(Id => new AvatarChoice { Id = Id, Url = AvatarBase + Id + ".png", Selected = Id == Avatar }).ToList();
            // For example, 1234567 becomes "1,234,567" under en-US, while fr-FR uses French group
            // separators.
            Coins = W.Coins.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo(Settings.Current.Language == "fr" ? "fr-FR" : "en-US"));
            if (P != null)
            {
                Level = P.Level;
                // An XpForNext of zero or less counts as the top level, giving a full bar and the
                // LevelMax text. Otherwise 250 of 1000 gives 0.25.
                LevelProgress = P.XpForNext > 0 ? (double)P.XpInLevel / P.XpForNext : 1.0;
                LevelText = P.XpForNext > 0 ? Loc.F("LevelXp", P.XpInLevel, P.XpForNext) : Loc.T("LevelMax");
                // With no profile, Level and Ranks keep their previous values. Otherwise there is
                // one row per mode, in the dictionary's order.
                Ranks = (P.Mmr ?? new Dictionary<string, Rating>()).Select(Kv => new RankRow
                {
                    Mode = ModeName(Kv.Key),
                    // Until the placement is served there is no rank to show, only progress.
                    RankName = Kv.Value.Rank != null ? RankName(Kv.Value.Rank) : Loc.F("Placement", Math.Min(Kv.Value.Played, 10), 10),
                    Icon = Kv.Value.Rank != null ? RankIcons + Kv.Value.Rank + ".png" : null,
                    Mmr = Kv.Value.Rank != null ? Kv.Value.Mmr + " MMR" : "",
                }).ToList();
            }
            RaiseAll();
        }

        /// <summary>
        /// Unknown mode ids are shown uppercased.
        /// </summary>
        private static string ModeName(string Id) { return Id == "ego" ? "EGO 1v1" : Id == "combo" ? "COMBO 2v2" : Id == "elite" ? "ELITE 3v3" : Id.ToUpperInvariant(); }

        private static string RankName(string Id)
        {
            // Rank ids look like "Gold_2"; the sub-tier reads as a roman numeral.
            string[] P = Id.Split('_');
            // For "Gold_2", the series comes from the "RankGold" text and tier 2 picks index 1,
            // giving "II". Tiers of 0 or below read as I, and 4 or above as III. A missing or
            // non-numeric tier leaves only the series.
            string Series = P[0] == "Rift" ? "Rift Master" : Loc.T("Rank" + P[0]);
            return P.Length == 2 && int.TryParse(P[1], out int Tier)
                ? Series + " " + new[] { "I", "II", "III" }[Math.Max(0, Math.Min(2, Tier - 1))] : Series;
        }

        // ---- Avatars ----

        // The catalogue is a static file on the CDN; the server only stores the pick.
        public async Task LoadAvatars()
        {
            // The list loads once. A failed load leaves it empty, so the next call tries again.
            if (AvatarIds.Count > 0) return;
            try
            {
                AvatarIds = Parse<List<string>>(await Http.GetStringAsync(AvatarBase + "list.json"));
                // Refilling shows the choices when the profile arrived before the list.
                if (Last != null) Fill(Last);
            }
            catch (Exception E) { Log.Error("avatars list", E); }
        }

        // null on success.
        public async Task<string> SetAvatar(string Id)
        {
            try
            {
                (int Code, string Json) = await Call(HttpMethod.Post, "/profile/avatar", "{\"avatarId\":" + Quote(Id ?? "") + "}");
                // Only 200 counts as success. The reply is a full wallet, so Fill updates
                // everything.
                if (Code != 200) return ErrorText(Code, Json);
                Last = Parse<WalletReply>(Json);
                Fill(Last);
                Log.Info("account: avatar " + (Id ?? "none"));
                return null;
            }
            catch (Exception E) { Log.Error("account avatar", E); return Loc.T("ErrOffline"); }
        }

        public async Task<string> ChangePassword(string Current, string Next)
        {
            try
            {
                (int Code, string Json) = await Call(HttpMethod.Post, "/web/password", "{\"current\":" + Quote(Current) + ",\"next\":" + Quote(Next) + "}");
                // Only the password changes; the token and the shown account stay as they are.
                if (Code == 200)
                {
                    Log.Info("account: password changed");
                    return null;
                }
                return ErrorText(Code, Json);
            }
            catch (Exception E) { Log.Error("account password", E); return Loc.T("ErrOffline"); }
        }
    }
}
