/*
 * Downloads a JSON list of news entries, keeps the parsed entries, and turns them into display
 * cards each time Refresh succeeds or the Loc.I object raises PropertyChanged. Build takes at most
 * six entries and picks each text in the current language. It gives each card a label and color by
 * kind, formats the date for French or English, and drops any link outside Site. It then announces
 * Cards and HasCards. A failed download or parse is only logged, so the earlier cards stay.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Windows.Media;

namespace BelsaFen
{
    /* News from the site, like the calendar events.
       Localized texts are keyed by language code, with the first available text as a fallback. */
    [DataContract]
    internal class NewsEntry
    {
        [DataMember(Name = "kind")] public string Kind;
        [DataMember(Name = "date")] public string Date;
        [DataMember(Name = "title")] public Dictionary<string, string> Title;
        [DataMember(Name = "body")] public Dictionary<string, string> Body;
        [DataMember(Name = "link")] public string Link;
    }

    [DataContract]
    internal class NewsFile
    {
        [DataMember(Name = "items")] public List<NewsEntry> Items;
    }

    public class NewsCard
    {
        public string Tag { get; set; }
        public Brush TagBrush { get; set; }
        public string Title { get; set; }
        public string Body { get; set; }
        public string Date { get; set; }
        public string Link { get; set; }
        /// <summary>
        /// True only when Build kept the link, which means the link starts with Site.
        /// </summary>
        public bool HasLink => Link != null;
    }

    // The newest announcements, shown on the home page next to the calendar.
    public class News : INotifyPropertyChanged
    {
        // Can be overridden through the environment.
        public static readonly string Site = System.Environment.GetEnvironmentVariable("ZALVILIO_SITE") ?? "http://203.0.113.10/";
        /// <summary>
        /// Static fields initialize in textual order, so Site is already set when this default is
        /// built.
        /// </summary>
        private static readonly string Url = System.Environment.GetEnvironmentVariable("ZALVILIO_NEWS") ?? Site + "news.json";
        private static readonly HttpClient Http = new HttpClient { Timeout = System.TimeSpan.FromSeconds(10) };
        public static readonly News I = new News();

        public event PropertyChangedEventHandler PropertyChanged;

        public List<NewsCard> Cards { get; private set; } = new List<NewsCard>();
        public bool HasCards => Cards.Count > 0;

        private List<NewsEntry> Raw = new List<NewsEntry>();

        private News()
        {
            // Any change on Loc rebuilds the cards from Raw, so tags and date format follow a
            // language switch without a new download.
            Loc.I.PropertyChanged += (_, __) => Build();
        }

        public async System.Threading.Tasks.Task Refresh()
        {
            // One tick is 100 ns, so 600,000,000 ticks make the query value change once every 60
            // seconds.
            try
            {
                // The minute bucket keeps caches from serving a stale file.
                string Json = await Http.GetStringAsync(Url + "?t=" + (System.DateTime.UtcNow.Ticks / 600_000_000).ToString());
                // A file with no items gives an empty list and so no cards.
                Raw = Account.Parse<NewsFile>(Json).Items ?? new List<NewsEntry>();
                Build();
            }
            catch (System.Exception E) { Log.Error("news", E); }
        }

        private static string Pick(Dictionary<string, string> Texts)
        {
            if (Texts == null) return "";
            // If the current language has no text, the first stored value is used. An empty
            // dictionary gives "".
            return Texts.TryGetValue(Settings.Current.Language, out string V) ? V : (Texts.Values.FirstOrDefault() ?? "");
        }

        private static Brush Solid(byte R, byte G, byte B)
        {
            var Paint = new SolidColorBrush(Color.FromRgb(R, G, B));
            // A frozen WPF brush cannot change and can be shared across threads.
            Paint.Freeze();
            return Paint;
        }

        private void Build()
        {
            // A kind other than "event" or "patch", null included, falls back to the plain news
            // label and color. An unparsable date becomes "".
            Cards = Raw.Take(6).Select(E => new NewsCard
            {
                Tag = Loc.T(E.Kind == "event" ? "NewsEvent" : E.Kind == "patch" ? "NewsPatch" : "NewsNews"),
                TagBrush = E.Kind == "event" ? Solid(255, 62, 165) : E.Kind == "patch" ? Solid(139, 92, 255) : Solid(58, 232, 255),
                Title = Pick(E.Title),
                Body = Pick(E.Body),
                Date = System.DateTime.TryParse(E.Date, out System.DateTime D) ? D.ToString(Settings.Current.Language == "fr" ? "d MMM yyyy" : "MMM d, yyyy", System.Globalization.CultureInfo.GetCultureInfo(Settings.Current.Language == "fr" ? "fr-FR" : "en-US")) : "",
                // Only our own site can be opened from a server-hosted file.
                Link = E.Link != null && E.Link.StartsWith(Site, System.StringComparison.OrdinalIgnoreCase) ? E.Link : null
            }).ToList();
            // HasCards is computed from Cards, so it needs its own notification.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Cards)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasCards)));
        }
    }
}
