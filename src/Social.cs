/*
 * Tracks friends, friend requests, party invites and whisper conversations for the signed-in
 * account, exposed as bindable properties on one shared instance. Start creates two dispatcher
 * timers: every 15 seconds one sends a presence heartbeat and refetches friends and party, and
 * every 4 seconds the other fetches chat. Both timers start on sign-in; sign-out stops them and
 * clears all state. Each reply replaces lists wholesale and raises property changes, while the
 * Notify event reports newly seen requests, invites and messages. Actions post to the account API
 * and then re-poll so the view reflects the result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Threading;

namespace BelsaFen
{
    /// <summary>
    /// These contracts mirror the account API's JSON, so each Name must match the server's key
    /// exactly.
    /// </summary>
    [DataContract]
    class NameRow { [DataMember(Name = "username")] public string Username; }

    [DataContract]
    class FriendRow
    {
        [DataMember(Name = "username")] public string Username;
        [DataMember(Name = "online")] public bool Online;
        [DataMember(Name = "status")] public string Status;
        /// <summary>
        /// An identifier that ApplyFriends turns into a URL by adding Account.AvatarBase and
        /// ".png".
        /// </summary>
        [DataMember(Name = "avatar")] public string Avatar;
    }

    [DataContract]
    class FriendsReply
    {
        /// <summary>
        /// Any of the three lists may be absent; ApplyFriends substitutes empty lists.
        /// </summary>
        [DataMember(Name = "friends")] public List<FriendRow> Friends;
        [DataMember(Name = "incoming")] public List<NameRow> Incoming;
        [DataMember(Name = "outgoing")] public List<NameRow> Outgoing;
    }

    [DataContract]
    class PartyReply { [DataMember(Name = "inviteFrom")] public string InviteFrom; }

    [DataContract]
    class ChatMessage
    {
        /// <summary>
        /// Used as a cursor: PollChat keeps only ids above the last cursor it has seen.
        /// </summary>
        [DataMember(Name = "id")] public long Id;
        [DataMember(Name = "channel")] public string Channel;
        [DataMember(Name = "from")] public string From;
        [DataMember(Name = "to")] public string To;
        [DataMember(Name = "text")] public string Text;
        /// <summary>
        /// Unix milliseconds, shown as local HH:mm.
        /// </summary>
        [DataMember(Name = "ts")] public long Ts;
    }

    [DataContract]
    class ChatReply
    {
        [DataMember(Name = "messages")] public List<ChatMessage> Messages;
        /// <summary>
        /// Sent back as ?since= on the next chat poll.
        /// </summary>
        [DataMember(Name = "lastId")] public long LastId;
    }

    /// <summary>A friend as shown in the sidebar.</summary>
    public class Friend
    {
        public string Username { get; set; }
        public string Status { get; set; }
        public int Unread { get; set; }
        public string AvatarUrl { get; set; }
        /// <summary>
        /// Takes at most two characters: "al" gives "AL", and a one-letter name gives one letter.
        /// </summary>
        public string Initials => Username.Substring(0, Math.Min(2, Username.Length)).ToUpperInvariant();
        /// <summary>
        /// Every status other than "offline", null included, counts as online.
        /// </summary>
        public bool IsOnline => Status != "offline";
        public bool HasUnread => Unread > 0;

        /// <summary>
        /// A null or unknown status shows as online, and in-game adds the fixed game name.
        /// </summary>
        public string StatusText => Loc.T(Status == "away" ? "StatusAway" : Status == "ingame" ? "StatusInGame" : Status == "offline" ? "StatusOffline" : "StatusOnline")
            + (Status == "ingame" ? " · ZalviLio" : "");

        /// <summary>
        /// Builds a new frozen brush on every read.
        /// </summary>
        public System.Windows.Media.Brush StatusBrush => Social.BrushOf(Status);
    }

    /// <summary>One line of a whisper conversation.</summary>
    public class ChatLine
    {
        public string Text { get; set; }
        public bool Mine { get; set; }
        public string Time { get; set; }
    }

    /// <summary>
    /// Friends, party invites and whispers, polled from the account API.
    /// </summary>
    public class Social : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// The one shared instance; its constructor hooks language and account changes.
        /// </summary>
        public static readonly Social I = new Social();
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public event Action<string> Notify;

        /// <summary>
        /// These lists are replaced, never mutated, so bindings see a new reference when the change
        /// is raised.
        /// </summary>
        public List<Friend> Friends { get; private set; } = new List<Friend>();
        public List<string> Incoming { get; private set; } = new List<string>();
        public List<string> Outgoing { get; private set; } = new List<string>();
        public string InviteFrom { get; private set; }

        public bool HasInvite => InviteFrom != null;
        public bool HasRequests => Incoming.Count > 0 || Outgoing.Count > 0;
        public bool NoFriends => Friends.Count == 0;
        public string InviteText => InviteFrom == null ? "" : Loc.F("InviteBanner", InviteFrom);
        public string OnlineText => Loc.F("OnlineCount", Friends.Count(F => F.IsOnline));

        /// <summary>Set when the user chose to appear away.</summary>
        public bool ManualAway { get; set; }
        /// <summary>The presence the launcher reports, 'ingame' too while the game runs.</summary>
        public string MyStatus { get; private set; } = "online";
        /// <summary>True while a game of the client is running.</summary>
        public Func<bool> Playing = () => false;

        public Friend Selected { get; private set; }
        public ObservableCollection<ChatLine> Lines { get; private set; } = new ObservableCollection<ChatLine>();
        public bool HasSelection => Selected != null;
        public bool NoSelection => Selected == null;
        public bool CanWrite => Selected != null && Selected.IsOnline;
        public string OfflineHint => Selected == null || Selected.IsOnline ? "" : Loc.F("FriendOfflineHint", Selected.Username);

        /// <summary>Requests, invites and unread messages, shown on the sidebar tab.</summary>
        public int Badge => Incoming.Count + (HasInvite ? 1 : 0) + UnreadOf.Values.Sum();
        public string TabLabel => Loc.T("Social") + (Badge > 0 ? "  " + Badge : "");

        /// <summary>
        /// Case-insensitive keys, so names differing only in case share one conversation and one
        /// unread count.
        /// </summary>
        private readonly Dictionary<string, ObservableCollection<ChatLine>> Conversations =
            new Dictionary<string, ObservableCollection<ChatLine>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> UnreadOf = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A value of 0 means no chat reply has moved the cursor since sign-in; the next poll then
        /// fetches without since and counts nothing as unread.
        /// </summary>
        private long LastChatId;
        /// <summary>
        /// Prevents overlapping PollSlow runs when a timer tick and an action trigger it together.
        /// </summary>
        private bool Polling;
        private DispatcherTimer Slow, Fast;
        /// <summary>
        /// Stays null until the first friends reply, so requests already pending at sign-in raise
        /// no notification.
        /// </summary>
        private HashSet<string> KnownIncoming;
        private string KnownInvite;

        private Social()
        {
            // A language change re-raises every property so that all localized texts refresh.
            Loc.I.PropertyChanged += (_, __) => RaiseAll();
            Account.I.PropertyChanged += (_, E) => { if (E.PropertyName == "LoggedIn") OnAccountChanged(); };
        }

        private void Raise(params string[] Names)
        {
            foreach (string N in Names) PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(N));
        }

        private void RaiseAll()
        {
            Raise("Friends", "Incoming", "Outgoing", "InviteFrom", "HasInvite", "HasRequests", "NoFriends",
                "InviteText", "OnlineText", "Selected", "HasSelection", "NoSelection", "CanWrite",
                "OfflineHint", "Lines", "Badge", "TabLabel", "MyStatus");
        }

        internal static System.Windows.Media.Brush BrushOf(string Status)
        {
            SolidColorBrush B = new SolidColorBrush(
                Status == "online" ? System.Windows.Media.Color.FromRgb(0x3A, 0xE8, 0xFF)
              : Status == "away" ? System.Windows.Media.Color.FromRgb(0xFF, 0xC9, 0x4A)
              : Status == "ingame" ? System.Windows.Media.Color.FromRgb(0x8B, 0x5C, 0xFF)
              : System.Windows.Media.Color.FromRgb(0x5D, 0x64, 0x88));
            // Freezing makes the brush immutable and usable from any thread.
            B.Freeze();
            return B;
        }

        public void Start()
        {
            Slow = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            // Both polls catch their own exceptions, so nothing escapes these async handlers.
            Slow.Tick += async (_, __) => await PollSlow();
            Fast = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            Fast.Tick += async (_, __) => await PollChat();
            // Start must run before sign-in changes have any effect, because OnAccountChanged does
            // nothing while Slow is null; this call picks up an account that is already signed in.
            OnAccountChanged();
        }

        private void OnAccountChanged()
        {
            if (Slow == null) return;
            // Account raises "LoggedIn" on every refresh; only a real sign-in or sign-out, where
            // the timers' state no longer matches, resets anything.
            if (Slow.IsEnabled == Account.I.LoggedIn) return;
            if (Account.I.LoggedIn)
            {
                LastChatId = 0; KnownIncoming = null; KnownInvite = null;
                Slow.Start(); Fast.Start();
                // Not awaited; the first poll runs now instead of waiting 15 seconds for the
                // timer.
                PollSlow();
            }
            else
            {
                Slow.Stop(); Fast.Stop();
                // All cached social state is dropped so that the next account starts empty.
                Friends = new List<Friend>(); Incoming = new List<string>(); Outgoing = new List<string>();
                InviteFrom = null;
                Conversations.Clear(); UnreadOf.Clear();
                Selected = null; Lines = new ObservableCollection<ChatLine>();
                RaiseAll();
            }
        }

        /// <summary>Minutes since the user last touched the keyboard or the mouse.</summary>
        private static double IdleMinutes()
        {
            LASTINPUTINFO I = new LASTINPUTINFO { Size = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)) };
            if (!GetLastInputInfo(ref I)) return 0;
            // Both values are milliseconds since boot, and the int subtraction stays correct
            // across wraparound; 600,000 ms gives 10 minutes, the away threshold. A failed call
            // returns 0, which counts as active.
            return (Environment.TickCount - (int)I.Time) / 60000.0;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO { public uint Size, Time; }

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO Info);

        /// <summary>Presence, friend list, requests and party invites.</summary>
        public async Task PollSlow()
        {
            if (!Account.I.LoggedIn || Polling) return;
            Polling = true;
            try
            {
                // Playing beats away, which beats online, so choosing away while a game runs still
                // reports ingame.
                MyStatus = Playing() ? "ingame" : (ManualAway || IdleMinutes() >= 10) ? "away" : "online";
                // The heartbeat reply is ignored, but an exception here skips the remaining
                // fetches until the next tick.
                await Account.I.Call(HttpMethod.Post, "/presence/heartbeat", "{\"status\":\"" + MyStatus + "\"}");
                var (FriendsStatus, FriendsJson) = await Account.I.Call(HttpMethod.Get, "/friends", null);
                if (FriendsStatus == 200) ApplyFriends(Account.Parse<FriendsReply>(FriendsJson));
                var (PartyStatus, PartyJson) = await Account.I.Call(HttpMethod.Get, "/party", null);
                if (PartyStatus == 200) ApplyInvite(Account.Parse<PartyReply>(PartyJson).InviteFrom);
                // Until a chat reply sets the cursor, the chat fetch is done here instead of
                // waiting for the fast timer.
                if (LastChatId == 0) await PollChat();
            }
            catch (Exception E) { Log.Error("social poll", E); }
            finally { Polling = false; }
        }

        private void ApplyFriends(FriendsReply R)
        {
            // Friend objects are rebuilt on each poll, so unread counts are copied from UnreadOf.
            // A missing status is derived from Online, and the list is sorted online friends
            // first, then by name, ignoring case.
            Friends = (R.Friends ?? new List<FriendRow>())
                .Select(F => new Friend
                {
                    Username = F.Username,
                    Status = F.Status ?? (F.Online ? "online" : "offline"),
                    Unread = UnreadOf.TryGetValue(F.Username, out int U) ? U : 0,
                    AvatarUrl = string.IsNullOrEmpty(F.Avatar) ? null : Account.AvatarBase + F.Avatar + ".png",
                })
                .OrderBy(F => F.Status == "offline").ThenBy(F => F.Username, StringComparer.OrdinalIgnoreCase).ToList();
            Incoming = (R.Incoming ?? new List<NameRow>()).Select(N => N.Username).ToList();
            Outgoing = (R.Outgoing ?? new List<NameRow>()).Select(N => N.Username).ToList();
            // Only names absent from the previous reply raise a notification.
            if (KnownIncoming != null)
                foreach (string N in Incoming.Where(N => !KnownIncoming.Contains(N))) Notify?.Invoke(Loc.F("NotifRequest", N));
            KnownIncoming = new HashSet<string>(Incoming, StringComparer.OrdinalIgnoreCase);
            // Points the selection at the rebuilt object, or at null if that friend is gone.
            if (Selected != null) Selected = Friends.FirstOrDefault(F => string.Equals(F.Username, Selected.Username, StringComparison.OrdinalIgnoreCase));
            RaiseAll();
        }

        private void ApplyInvite(string From)
        {
            // Repeating the same invite on each poll stays silent; after it clears to null, a new
            // invite from that sender notifies again.
            if (From != null && From != KnownInvite) Notify?.Invoke(Loc.F("NotifInvite", From));
            KnownInvite = From;
            InviteFrom = From;
            Raise("InviteFrom", "HasInvite", "InviteText", "Badge", "TabLabel");
        }

        /// <summary>New whispers.  Messages from the first poll are shown but not counted as unread.</summary>
        private async Task PollChat()
        {
            if (!Account.I.LoggedIn) return;
            try
            {
                var (Status, Reply) = await Account.I.Call(HttpMethod.Get, "/chat/poll" + (LastChatId > 0 ? "?since=" + LastChatId : ""), null);
                if (Status != 200) return;
                ChatReply Parsed = Account.Parse<ChatReply>(Reply);
                // Backlog from the first poll after sign-in is added to conversations without
                // counting as unread.
                bool First = LastChatId == 0;
                // Another poll may have answered while this one awaited; what it added, up to its
                // cursor, is skipped here.
                long Seen = LastChatId;
                // Max keeps the cursor from moving backward when an older reply arrives late.
                LastChatId = Math.Max(LastChatId, Parsed.LastId);
                foreach (ChatMessage M in (Parsed.Messages ?? new List<ChatMessage>()).Where(M => M.Channel == "whisper" && M.Id > Seen))
                {
                    bool Mine = string.Equals(M.From, Account.I.Username, StringComparison.OrdinalIgnoreCase);
                    string Other = Mine ? M.To : M.From;
                    // Messages with no counterpart name are skipped.
                    if (Other == null) continue;
                    ObservableCollection<ChatLine> Conversation = ConversationOf(Other);
                    Conversation.Add(new ChatLine { Text = M.Text, Mine = Mine, Time = DateTimeOffset.FromUnixTimeMilliseconds(M.Ts).ToLocalTime().ToString("HH:mm") });
                    if (Mine || First) continue;
                    // A message counts as unread unless its conversation is selected and the
                    // social tab is visible.
                    if (Selected == null || !string.Equals(Selected.Username, Other, StringComparison.OrdinalIgnoreCase) || !Viewing)
                    {
                        UnreadOf[Other] = (UnreadOf.TryGetValue(Other, out int U) ? U : 0) + 1;
                        Notify?.Invoke(Loc.F("NotifMessage", Other, M.Text));
                        Friend F = Friends.FirstOrDefault(X => string.Equals(X.Username, Other, StringComparison.OrdinalIgnoreCase));
                        if (F != null) F.Unread = UnreadOf[Other];
                        // A new list reference makes the sidebar refresh, because Friend raises no
                        // change notification for Unread.
                        Friends = new List<Friend>(Friends);
                        Raise("Friends", "Badge", "TabLabel");
                    }
                }
            }
            catch (Exception E) { Log.Error("chat poll", E); }
        }

        private ObservableCollection<ChatLine> ConversationOf(string Name)
        {
            // Creates the conversation on first use, so a whisper can arrive before any friend is
            // selected.
            if (!Conversations.TryGetValue(Name, out ObservableCollection<ChatLine> C)) Conversations[Name] = C = new ObservableCollection<ChatLine>();
            return C;
        }

        /// <summary>True while the social tab is visible.</summary>
        public bool Viewing { get; set; }

        public void Select(Friend F)
        {
            Selected = F;
            // Lines is the same collection PollChat appends to, so new messages show up in the
            // open chat.
            Lines = F == null ? new ObservableCollection<ChatLine>() : ConversationOf(F.Username);
            if (F != null)
            {
                UnreadOf.Remove(F.Username);
                F.Unread = 0;
                Friends = new List<Friend>(Friends);
            }
            RaiseAll();
        }

        // --- Actions -------------------------------------------------------

        private async Task<string> Post(string Path, string Json)
        {
            try
            {
                var (Status, Reply) = await Account.I.Call(HttpMethod.Post, Path, Json);
                // Returns error text for any non-2xx status; null means success, and an exception
                // yields the offline message.
                if (Status < 200 || Status >= 300) return Account.ErrorText(Status, Reply);
                // If a poll is already running, this returns at once and the change shows on a
                // later tick.
                await PollSlow();
                return null;
            }
            catch (Exception E) { Log.Error("social " + Path, E); return Loc.T("ErrOffline"); }
        }

        private static string Named(string User) { return "{\"username\":" + Account.Quote(User) + "}"; }
        public Task<string> AddFriend(string User) { return Post("/friends/request", Named(User)); }
        public Task<string> Accept(string User) { return Post("/friends/accept", Named(User)); }
        public Task<string> Remove(string User) { return Post("/friends/remove", Named(User)); }
        public Task<string> Block(string User) { return Post("/friends/block", Named(User)); }
        /// <summary>
        /// The party invite always names the same fixed game.
        /// </summary>
        public Task<string> InviteToParty(string User) { return Post("/party/invite", "{\"username\":" + Account.Quote(User) + ",\"game\":\"zalvilio\"}"); }
        public Task<string> AcceptInvite() { return Post("/party/accept", "{}"); }
        public Task<string> DeclineInvite() { return Post("/party/decline", "{}"); }

        public async Task<string> Send(string Text)
        {
            // Having no selection or blank text returns null without sending, the same as success.
            if (Selected == null || string.IsNullOrWhiteSpace(Text)) return null;
            try
            {
                var (Status, Reply) = await Account.I.Call(HttpMethod.Post, "/chat/send",
                    "{\"channel\":\"whisper\",\"to\":" + Account.Quote(Selected.Username) + ",\"text\":" + Account.Quote(Text.Trim()) + "}");
                if (Status < 200 || Status >= 300) return Account.ErrorText(Status, Reply);
                // The sent line reaches the chat through this poll, not by adding it locally.
                await PollChat();
                return null;
            }
            catch (Exception E) { Log.Error("chat send", E); return Loc.T("ErrOffline"); }
        }
    }
}
