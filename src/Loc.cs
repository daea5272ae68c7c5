/*
 * Supplies every user-facing string of the launcher in French or English from one static table of
 * key-to-(French, English) pairs. Text is looked up through the indexer of the shared instance
 * `Loc.I`. XAML bindings use that indexer directly, and code uses `T` for plain text or `F` for
 * text with `string.Format` placeholders. Each lookup reads `Settings.Current.Language`, so a
 * returned string reflects the language at the moment of the call. To switch language, the caller
 * must first change the setting and then call `Loc.I.Changed()`. The `PropertyChanged` event that
 * `Changed()` raises is the only thing that makes existing bindings fetch their text again.
 */
namespace BelsaFen
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;

    /// <summary>Textes de l'interface, français ou anglais.</summary>
    /// <remarks>
    /// Quelques dizaines d'entrées, tenues ici plutôt que dans un jeu de fichiers de
    /// ressources (un seul endroit où chercher). <c>Loc.I</c> est le dictionnaire utilisé
    /// par les liaisons <c>{Binding [Clé], Source={x:Static l:Loc.I}}</c> du XAML. Langue
    /// « fr » → français, toute autre → anglais ; texte absent → la clé elle-même (au moins
    /// visible dans l'interface).
    /// </remarks>
    public class Loc : INotifyPropertyChanged
    {
        /// <summary>
        /// Static initializers run in textual order, so this instance is created before `Texts` is
        /// assigned. That works because `Loc` has only the implicit constructor, so a constructor
        /// added later must not read `Texts`. Any instance would return the same text, since the
        /// indexer only reads static data and settings. However, `T`, `F` and the `x:Static`
        /// bindings all go through this one object, and listeners attach to its event. `Changed()`
        /// therefore has to be called on this instance for the interface to refresh.
        /// </summary>
        public static readonly Loc I = new Loc();

        /// <summary>
        /// Each key maps to a (Fr, En) tuple. The entries use indexer assignment inside the
        /// collection initializer rather than `Add`. A key written twice therefore does not throw
        /// at startup: the later entry silently overwrites the earlier one. Keys are compared with
        /// the default ordinal, case-sensitive string comparer, so `"play"` would not find
        /// `"Play"`. The table is never modified after initialization.
        /// </summary>
        private static readonly Dictionary<string, (string Fr, string En)> Texts =
            new Dictionary<string, (string, string)>
        {
            // Entries with `{0}`, `{1}` or `{2:0.0}` are meant for `F`. Shown through `T` or a
            // binding, the braces appear literally. Both texts of a pair should use the same
            // placeholder numbers, otherwise `F` can work in one language and throw
            // `FormatException` in the other. A literal brace in a text read through `F` must be
            // doubled as `{{` or `}}`. The `\n` sequences in entries such as `UninstallConfirm`
            // and `InstallHere` produce real line breaks in message boxes. Doubled backslashes
            // such as `%LOCALAPPDATA%\\Protocol_FPS` yield a single backslash.
            ["TaglineZalviLio"] = ("ARÈNE FPS · ALPHA", "ARENA FPS · ALPHA"),
            ["News"] = ("NOUVEAUTÉS", "WHAT'S NEW"),
            ["AllPatchNotes"] = ("Toutes les notes de patch →", "All patch notes →"),
            ["NoNews"] = ("Rien de neuf pour l'instant.", "Nothing new for now."),
            ["VersionX"] = ("Version {0}", "Version {0}"),
            ["VerifyFiles"] = ("Vérifier les fichiers", "Verify files"),
            ["OpenFolder"] = ("Ouvrir le dossier", "Open folder"),
            ["Location"] = ("Emplacement…", "Location…"),
            ["Play"] = ("JOUER", "PLAY"),
            ["Install"] = ("INSTALLER", "INSTALL"),
            ["Retry"] = ("RÉESSAYER", "RETRY"),
            ["Updating"] = ("MISE À JOUR", "UPDATING"),
            ["Installing"] = ("INSTALLATION", "INSTALLING"),
            ["Verifying"] = ("VÉRIFICATION", "VERIFYING"),
            ["InGame"] = ("EN JEU", "IN GAME"),

            ["Pause"] = ("PAUSE", "PAUSE"),
            ["Resume"] = ("REPRENDRE", "RESUME"),
            ["Connecting"] = ("Connexion au serveur…", "Connecting to the server…"),
            ["Offline"] = ("Hors ligne : version installée {0}", "Offline: installed version {0}"),
            ["ServerDown"] = ("Serveur injoignable : {0}", "Server unreachable: {0}"),
            ["ServerDownShort"] = ("Serveur injoignable.", "Server unreachable."),
            ["ReadyToInstall"] = ("Prêt à installer ({0} Mo)", "Ready to install ({0} MB)"),
            ["UpToDate"] = ("À jour · version {0}", "Up to date · version {0}"),
            ["Interrupted"] = ("Mise à jour interrompue", "Update interrupted"),
            ["LaunchFailed"] = ("Lancement impossible : {0}", "Could not start the game: {0}"),

            ["Progress"] = ("{0} / {1} Mo · {2:0.0} Mo/s", "{0} / {1} MB · {2:0.0} MB/s"),
            ["Remaining"] = (" · {0} restantes", " · {0} left"),
            ["Checking"] = ("Vérification des fichiers ({0}/{1})", "Checking files ({0}/{1})"),
            ["Downloading"] = ("Téléchargement", "Downloading"),
            ["Applying"] = ("Installation", "Installing"),
            ["Ready"] = ("Prêt", "Ready"),
            ["BadManifest"] = ("Manifeste du serveur invalide (signature).", "Invalid server manifest (signature)."),
            ["CloseGame"] = ("Ferme le jeu avant la mise à jour ({0} est utilisé).", "Close the game before updating ({0} is in use)."),
            ["BadChunk"] = ("Morceau corrompu : {0}", "Corrupted chunk: {0}"),
            ["DiskFull"] = ("Espace disque insuffisant : {0:0.0} Go nécessaires, {1:0.0} Go libres sur {2}", "Not enough disk space: {0:0.0} GB needed, {1:0.0} GB free on {2}"),
            ["Paused"] = ("En pause : le téléchargement reprendra là où il s'est arrêté", "Paused: the download will resume where it stopped"),
            ["Uninstalling"] = ("Désinstallation…", "Uninstalling…"),
            ["Uninstalled"] = ("{0} a été désinstallé.", "{0} was uninstalled."),
            ["UninstallConfirm"] = ("Désinstaller {0} ?\n\nLes fichiers du jeu seront supprimés de :\n{1}\n\nTon compte, ta progression et tes skins restent sur le serveur.", "Uninstall {0}?\n\nThe game files will be deleted from:\n{1}\n\nYour account, progress and skins stay on the server."),
            ["QuitDuringUpdate"] = ("Une mise à jour est en cours. Quitter quand même ? Elle reprendra au prochain lancement.", "An update is running. Quit anyway? It will resume next time."),

            ["InstallHere"] = ("Installer dans :\n{0}\n\nOui : installer ici · Non : choisir un autre dossier", "Install in:\n{0}\n\nYes: install here · No: pick another folder"),
            ["FolderDialog"] = ("Dossier d'installation de {0}", "{0} install folder"),
            ["Home"] = ("ACCUEIL", "HOME"),
            ["SettingsTitle"] = ("PARAMÈTRES", "SETTINGS"),
            ["Library"] = ("Bibliothèque", "Library"),
            ["General"] = ("GÉNÉRAL", "GENERAL"),
            ["Language"] = ("Langue", "Language"),
            ["StartWithWindows"] = ("Lancer au démarrage de Windows", "Start with Windows"),
            ["StartMinimized"] = ("Au démarrage de Windows, rester dans la zone de notification", "When Windows starts, stay in the notification area"),
            ["CloseToTray"] = ("Le bouton ✕ range le launcher dans la zone de notification", "The ✕ button keeps the launcher in the notification area"),
            ["WhenPlaying"] = ("Quand je lance un jeu", "When I start a game"),
            ["WhenPlayingTray"] = ("Ranger le launcher", "Hide the launcher"),
            ["WhenPlayingClose"] = ("Fermer le launcher", "Close the launcher"),
            ["WhenPlayingKeep"] = ("Ne rien faire", "Do nothing"),
            ["WhenPlayingHint"] = ("Rangé, il libère sa mémoire pour le jeu.", "Hidden, it gives its memory back to the game."),
            ["Notifications"] = ("Notifications (mises à jour terminées…)", "Notifications (updates done…)"),
            ["GamesSection"] = ("JEUX", "GAMES"),
            ["InstallFolder"] = ("Dossier d'installation", "Install folder"),
            ["NotInstalled"] = ("Pas encore installé", "Not installed yet"),
            ["InstalledInfo"] = ("Version {0} · {1:0.0} Go", "Version {0} · {1:0.0} GB"),
            ["Uninstall"] = ("Désinstaller", "Uninstall"),
            ["DownloadLimit"] = ("Vitesse de téléchargement", "Download speed"),
            ["Unlimited"] = ("MAX", "MAX"),
            ["DownloadLimitHint"] = ("Limite-la si le téléchargement gêne ta connexion (jeu en ligne, vidéo…).", "Cap it if downloads slow your connection down (online games, video…)."),
            ["Change"] = ("Changer…", "Change…"),
            ["About"] = ("À PROPOS", "ABOUT"),
            ["LauncherVersion"] = ("Launcher {0}", "Launcher {0}"),
            ["OpenLogs"] = ("Ouvrir les journaux", "Open logs"),
            ["Profile"] = ("PROFIL", "PROFILE"),
            ["SignInTitle"] = ("CONNEXION", "SIGN IN"),
            ["RegisterTitle"] = ("CRÉER UN COMPTE", "CREATE AN ACCOUNT"),
            ["SignInPitch"] = ("Ton compte ZalviLio sert aussi en jeu : plus besoin de te reconnecter au lancement.", "Your ZalviLio account is used in game too: no need to sign in again when it starts."),
            ["UsernameLabel"] = ("Pseudo", "Username"),
            ["PasswordLabel"] = ("Mot de passe", "Password"),
            ["UsernameHint"] = ("3 à 20 caractères : lettres, chiffres, _", "3 to 20 characters: letters, digits, _"),
            ["PasswordHint"] = ("6 caractères minimum", "6 characters minimum"),
            ["SignIn"] = ("SE CONNECTER", "SIGN IN"),
            ["CreateAccount"] = ("CRÉER LE COMPTE", "CREATE ACCOUNT"),
            ["NoAccount"] = ("Pas encore de compte ? Crée-le ici", "No account yet? Create one"),
            ["HaveAccount"] = ("Déjà un compte ? Connecte-toi", "Already have an account? Sign in"),
            ["SignOut"] = ("Se déconnecter", "Sign out"),
            ["LevelTitle"] = ("NIVEAU", "LEVEL"),
            ["LevelXp"] = ("{0} / {1} XP", "{0} / {1} XP"),
            ["LevelMax"] = ("Niveau maximum", "Max level"),
            ["CoinsTitle"] = ("RIFT COINS", "RIFT COINS"),
            ["RanksTitle"] = ("RANGS CLASSÉS", "RANKED"),
            ["AvatarTitle"] = ("PHOTO DE PROFIL", "PROFILE PICTURE"),
            ["AvatarNone"] = ("Aucune", "None"),
            ["Placement"] = ("Placement {0}/{1}", "Placement {0}/{1}"),
            ["RankBronze"] = ("Bronze", "Bronze"),
            ["RankSilver"] = ("Argent", "Silver"),
            ["RankGold"] = ("Or", "Gold"),
            ["RankPlat"] = ("Platine", "Platinum"),
            ["RankDiam"] = ("Diamant", "Diamond"),
            ["RankProtocol"] = ("Protocol", "Protocol"),
            ["SecurityTitle"] = ("SÉCURITÉ", "SECURITY"),
            ["CurrentPassword"] = ("Mot de passe actuel", "Current password"),
            ["NewPassword"] = ("Nouveau mot de passe", "New password"),
            ["ConfirmPassword"] = ("Confirme le nouveau", "Confirm the new one"),
            ["ChangePassword"] = ("CHANGER LE MOT DE PASSE", "CHANGE PASSWORD"),
            ["PasswordChanged"] = ("Mot de passe changé. Tes autres sessions ont été déconnectées.", "Password changed. Your other sessions were signed out."),
            ["PasswordMismatch"] = ("Les deux nouveaux mots de passe ne correspondent pas.", "The two new passwords don't match."),

            ["ErrCredentials"] = ("Pseudo ou mot de passe incorrect.", "Wrong username or password."),
            ["ErrBanned"] = ("Ce compte est suspendu.", "This account is suspended."),
            ["ErrTaken"] = ("Ce pseudo est déjà pris.", "This username is taken."),
            ["ErrUsername"] = ("Pseudo invalide : 3 à 20 caractères, lettres, chiffres ou _.", "Invalid username: 3 to 20 letters, digits or _."),
            ["ErrPassword"] = ("Mot de passe invalide : 6 à 72 caractères.", "Invalid password: 6 to 72 characters."),
            ["ErrWrongPassword"] = ("Mot de passe actuel incorrect.", "Current password is wrong."),
            ["ErrTooMany"] = ("Trop d'essais, réessaie dans une minute.", "Too many attempts, try again in a minute."),
            ["ErrServer"] = ("Le serveur a refusé la demande ({0}).", "The server refused the request ({0})."),
            ["ErrOffline"] = ("Serveur injoignable. Vérifie ta connexion.", "Server unreachable. Check your connection."),

            ["Social"] = ("SOCIAL", "SOCIAL"),
            ["FriendsTitle"] = ("AMIS", "FRIENDS"),
            ["OnlineCount"] = ("{0} en ligne", "{0} online"),
            ["AddFriendHint"] = ("Pseudo d'un joueur", "A player's username"),
            ["Add"] = ("AJOUTER", "ADD"),
            ["Requests"] = ("DEMANDES", "REQUESTS"),
            ["Pending"] = ("En attente", "Pending"),
            ["RequestSent"] = ("Demande envoyée à {0}.", "Request sent to {0}."),
            ["InviteBanner"] = ("{0} t'invite dans sa party", "{0} invites you to their party"),
            ["Join"] = ("REJOINDRE", "JOIN"),
            ["Decline"] = ("Refuser", "Decline"),
            ["Accept"] = ("Accepter", "Accept"),
            ["Cancel"] = ("Annuler", "Cancel"),
            ["StatusOnline"] = ("En ligne", "Online"),
            ["StatusAway"] = ("Absent", "Away"),
            ["StatusInGame"] = ("En jeu", "In game"),
            ["StatusOffline"] = ("Hors ligne", "Offline"),
            ["MyStatus"] = ("Mon statut", "My status"),
            ["MyStatusOnline"] = ("EN LIGNE", "ONLINE"),
            ["MyStatusAway"] = ("ABSENT", "AWAY"),
            ["InviteToParty"] = ("INVITER EN PARTY", "INVITE TO PARTY"),
            ["InviteSent"] = ("Invitation envoyée à {0}.", "Invite sent to {0}."),
            ["Joined"] = ("Tu as rejoint la party de {0}. Lance le jeu pour jouer ensemble.", "You joined {0}'s party. Start the game to play together."),
            ["RemoveFriend"] = ("Retirer", "Remove"),
            ["Block"] = ("Bloquer", "Block"),
            ["Send"] = ("ENVOYER", "SEND"),
            ["MessageHint"] = ("Écris un message…", "Write a message…"),
            ["FriendOfflineHint"] = ("{0} est hors ligne : les messages ne sont pas gardés.", "{0} is offline: messages are not kept."),
            ["PickFriend"] = ("Choisis un ami pour discuter, l'inviter ou voir son statut.", "Pick a friend to chat, invite them or see their status."),
            ["NoFriends"] = ("Pas encore d'amis : ajoute un joueur par son pseudo.", "No friends yet: add a player by their username."),
            ["SignInForSocial"] = ("Connecte-toi (onglet PROFIL) pour retrouver tes amis.", "Sign in (PROFILE tab) to see your friends."),
            ["NotifRequest"] = ("{0} veut t'ajouter en ami.", "{0} wants to be your friend."),
            ["NotifInvite"] = ("{0} t'invite dans sa party.", "{0} invites you to their party."),
            ["NotifMessage"] = ("{0} : {1}", "{0}: {1}"),
            ["ErrUserNotFound"] = ("Aucun joueur avec ce pseudo.", "No player with that username."),
            ["ErrSelf"] = ("C'est toi !", "That's you!"),
            ["ErrAlreadyFriends"] = ("Vous êtes déjà amis.", "You are already friends."),
            ["ErrRequestSent"] = ("Demande déjà envoyée.", "Request already sent."),
            ["ErrBlocked"] = ("Impossible : un blocage est en place.", "Not possible: there is a block."),
            ["ErrNotFriends"] = ("Vous n'êtes pas amis.", "You are not friends."),
            ["ErrOfflineFriend"] = ("Ton ami est hors ligne.", "Your friend is offline."),
            ["ErrPartyFull"] = ("Ta party est complète.", "Your party is full."),
            ["ErrInParty"] = ("Il est déjà dans ta party.", "They are already in your party."),
            ["ErrInviteGone"] = ("Cette invitation n'est plus valable.", "This invite is no longer valid."),
            ["NewsNews"] = ("ACTU", "NEWS"),
            ["NewsEvent"] = ("ÉVÉNEMENT", "EVENT"),
            ["NewsPatch"] = ("MISE À JOUR", "UPDATE"),
            ["VersionNotes"] = ("NOTES DE VERSION", "VERSION NOTES"),
            ["ReadMore"] = ("En savoir plus →", "Read more →"),

            ["Help"] = ("AIDE", "HELP"),
            ["ServersUp"] = ("Serveurs en ligne", "Servers online"),
            ["ServersDown"] = ("Serveurs perturbés", "Servers disrupted"),
            ["ServerStatusTitle"] = ("ÉTAT DES SERVEURS", "SERVER STATUS"),
            ["SvcAccounts"] = ("Comptes et parties", "Accounts and matches"),
            ["SvcUpdates"] = ("Mises à jour", "Updates"),
            ["SvcSite"] = ("Site web", "Website"),
            ["SvcUp"] = ("En ligne · {0} ms", "Online · {0} ms"),
            ["SvcDown"] = ("Injoignable", "Unreachable"),
            ["Refresh"] = ("ACTUALISER", "REFRESH"),
            ["DiagnosticTitle"] = ("DIAGNOSTIC", "DIAGNOSTIC"),
            ["DiagnosticPitch"] = ("Infos utiles au support : système, versions, fin des journaux. Ni mot de passe ni jeton de session.", "What support needs: system, versions, end of the logs. No password, no session token."),
            ["CopyDiagnostic"] = ("COPIER LE DIAGNOSTIC", "COPY DIAGNOSTIC"),
            ["Copied"] = ("Diagnostic copié dans le presse-papiers.", "Diagnostic copied to the clipboard."),
            ["NoLog"] = ("aucun journal", "no log"),
            ["ReportTitle"] = ("SIGNALER UN PROBLÈME", "REPORT A PROBLEM"),
            ["CatBug"] = ("BUG", "BUG"),
            ["CatConnection"] = ("CONNEXION", "CONNECTION"),
            ["CatPerformance"] = ("PERFS", "PERF"),
            ["CatAccount"] = ("COMPTE", "ACCOUNT"),
            ["CatOther"] = ("AUTRE", "OTHER"),
            ["ReportHint"] = ("Que s'est-il passé ? Que faisais-tu juste avant ?", "What happened? What were you doing just before?"),
            ["AttachDiagnostic"] = ("Joindre le diagnostic (recommandé)", "Attach the diagnostic (recommended)"),
            ["SendReport"] = ("ENVOYER LE SIGNALEMENT", "SEND THE REPORT"),
            ["ReportSent"] = ("Merci ! Signalement n°{0} envoyé, l'équipe va le lire.", "Thanks! Report #{0} sent, the team will read it."),
            ["ReportTooShort"] = ("Décris le problème en quelques mots.", "Describe the problem in a few words."),
            ["FaqTitle"] = ("QUESTIONS FRÉQUENTES", "FAQ"),
            ["Website"] = ("SITE WEB", "WEBSITE"),
            ["Faq1Q"] = ("Le jeu ne se lance pas", "The game doesn't start"),
            ["Faq1A"] = ("Clique sur « Vérifier les fichiers » sous le bouton JOUER : le launcher répare ce qui manque. Mets aussi à jour le pilote de ta carte graphique. Le launcher installe tout seul les composants Visual C++ si besoin (Windows demande alors l'autorisation).", "Click \"Verify files\" under PLAY: the launcher repairs what is missing. Also update your graphics driver. The launcher installs the Visual C++ components by itself when needed (Windows asks for permission)."),
            ["Faq2Q"] = ("Le téléchargement est lent ou bloqué", "The download is slow or stuck"),
            ["Faq2A"] = ("Mets en pause puis reprends : rien n'est perdu. Vérifie la limite de vitesse dans PARAMÈTRES et que ton antivirus ou pare-feu laisse passer le launcher.", "Pause and resume: nothing is lost. Check the speed cap in SETTINGS and that your antivirus or firewall lets the launcher through."),
            ["Faq3Q"] = ("« UPDATE NEEDED » en jeu", "\"UPDATE NEEDED\" in game"),
            ["Faq3A"] = ("Ton jeu n'est pas à la même version que les serveurs. Ferme-le : le launcher installe la mise à jour, puis relance.", "Your game is not on the servers' version. Close it: the launcher installs the update, then start again."),
            ["Faq4Q"] = ("« Windows a protégé votre ordinateur »", "\"Windows protected your PC\""),
            ["Faq4A"] = ("Le launcher n'est pas encore signé numériquement. Clique sur « Informations complémentaires » puis « Exécuter quand même ».", "The launcher is not digitally signed yet. Click \"More info\" then \"Run anyway\"."),
            ["Faq5Q"] = ("Où sont ma progression et mes skins ?", "Where are my progress and skins?"),
            ["Faq5A"] = ("Sur ton compte, sur le serveur : niveau, rangs, Rift Coins et skins te suivent sur n'importe quel PC. Les réglages du jeu sont sur ton PC (%LOCALAPPDATA%\\Protocol_FPS).", "On your account, on the server: level, ranks, Rift Coins and skins follow you on any PC. Game settings stay on your PC (%LOCALAPPDATA%\\Protocol_FPS)."),
            ["Faq6Q"] = ("J'ai oublié mon mot de passe", "I forgot my password"),
            ["Faq6A"] = ("Pas encore de récupération automatique. Envoie un signalement ci-dessus, catégorie COMPTE, avec ton pseudo : l'équipe t'aidera.", "No automatic recovery yet. Send a report above, ACCOUNT category, with your username: the team will help you."),
            ["Faq7Q"] = ("Désinstaller le jeu", "Uninstall the game"),
            ["Faq7A"] = ("PARAMÈTRES > JEUX > Désinstaller, ou depuis Windows (Paramètres > Applications). Ton compte et ta progression restent sur le serveur.", "SETTINGS > GAMES > Uninstall, or from Windows (Settings > Apps). Your account and progress stay on the server."),

            ["TrayOpen"] = ("Ouvrir", "Open"),
            ["TrayQuit"] = ("Quitter", "Quit"),
            ["TrayHint"] = ("Le launcher reste dans la zone de notification.", "The launcher stays in the notification area."),
            ["NotifUpdated"] = ("{0} est à jour (version {1}).", "{0} is up to date (version {1})."),
        };

        /// <summary>Texte traduit ; la clé elle-même si elle est inconnue.</summary>
        /// <remarks>Indexeur nommé comme la propriété par défaut implicite de C# :
        /// les liaisons XAML <c>{Binding [Clé]}</c> passent par là, notifiées par
        /// <see cref="Changed"/> quand on change de langue.</remarks>
        public string this[string Key]
        {
            // The indexer is read-only, so text can only change by changing the table or the
            // language setting. The getter runs again each time a binding re-reads `Item[]`, so it
            // must stay cheap and free of side effects: one dictionary lookup and one string
            // comparison.
            get
            {
                // An unknown key is returned unchanged. For example, a binding on `[PlayNow]` with
                // no such entry displays "PlayNow", which makes a missing translation visible
                // instead of leaving an empty label. A null key never reaches this fallback:
                // `Dictionary.TryGetValue` throws `ArgumentNullException` for null.
                if (!Texts.TryGetValue(Key, out var Pair)) return Key;
                // The comparison is exact and case-sensitive. Only the string `"fr"` selects
                // French. `"en"`, `"de"`, `"FR"`, `"fr-FR"`, an empty string or any other value
                // falls through to English. Because the setting is read on every call, a new
                // language applies immediately to the next `T` or `F` call. Bindings already on
                // screen keep their old text until `Changed()` is raised.
                return Settings.Current.Language == "fr" ? Pair.Fr : Pair.En;
            }
        }

        /// <summary>
        /// Returns a plain snapshot string for code-behind, with the same result as `I[Key]`,
        /// including the key itself when it is unknown. Unlike a XAML binding, text assigned from
        /// `T` to a control is not refreshed by `Changed()`. Such text must be set again after a
        /// language switch.
        /// </summary>
        public static string T(string Key) => I[Key];

        /// <summary>
        /// Looks up the text as the indexer does, then fills its placeholders. For example,
        /// `F("Progress", 120, 500, 3.456)` with English selected gives "120 / 500 MB · 3.5 MB/s".
        /// The `{2:0.0}` spec rounds 3.456 to one decimal. `string.Format` here uses the current
        /// thread culture, not the `Language` setting, so the decimal separator can be a comma even
        /// in English. Passing fewer arguments than the highest placeholder needs throws
        /// `FormatException`. Extra arguments are ignored. An unknown key returns the key text,
        /// which has no placeholders, so all arguments are dropped.
        /// </summary>
        public static string F(string Key, params object[] Args) => string.Format(I[Key], Args);

        /// <summary>
        /// Raised only from `Changed()`, and always with the name `"Item[]"`. No event is raised
        /// per key, so every indexer binding on this instance re-reads its text at once. The event
        /// is never raised by a table lookup itself.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Prévient l'interface que tout a changé (la langue vient de changer).</summary>
        public void Changed() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }
}
