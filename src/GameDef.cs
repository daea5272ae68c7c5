using System.Globalization;
using System.Windows.Media;

namespace BelsaFen
{
    /// <summary>
    /// Everything that differs between games behind this launcher.
    /// </summary>
    public class GameDef
    {
        /// <summary>
        /// Id is matched exactly against the argument that follows "--uninstall".
        /// </summary>
        public string Id;           // game identifier, also used on the command line
        public string Title1;       // "PROTOCOL"
        public string Title2;       // "RIFT"
        public string TaglineKey;   // resx key of the descriptive line
        /// <summary>
        /// ServerPath is concatenated directly onto Updater.Root, so an empty value uses the root
        /// itself.
        /// </summary>
        public string ServerPath;   // appended to the update server root
        public string DefaultFolder;// default install folder name
        public string PatchNotesUrl;
        public string Initials;
        public Color Accent;

        /// <summary>
        /// CarriesLauncher is set for the game whose releases include the launcher.
        /// </summary>
        public bool CarriesLauncher;

        /// <summary>The game's own name (for example "ZalviLio"), derived from its two title
        /// lines.</summary>
        public string Name
        {
            get
            {
                // Lowercasing first is needed because ToTitleCase leaves all-capital words
                // unchanged. For example, "ZALVILIO" becomes "ZalviLio".
                return CultureInfo.InvariantCulture.TextInfo
                    .ToTitleCase((Title1 + " " + Title2).ToLowerInvariant());
            }
        }

        /// <summary>The game's release location on the update server.</summary>
        public string BaseUrl { get { return Updater.Root + ServerPath; } }
    }

    public static class Games
    {
        /// <summary>The supported games.</summary>
        public static readonly GameDef[] All =
        {
            new GameDef
            {
                // The first entry serves as the default for the "--update" command.
                Id = "zalvilio", Title1 = "PROTOCOL", Title2 = "RIFT",
                TaglineKey = "TaglineZalviLio",
                ServerPath = "", DefaultFolder = "Game",
                PatchNotesUrl = News.Site + "patchnotes.html",
                Initials = "PR", Accent = Color.FromRgb(63, 214, 232),
                CarriesLauncher = true
            },
        };
    }
}
