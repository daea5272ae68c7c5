/*
 * Runs the launcher's main window. It builds one GameSession per entry in Games.All, shows them in
 * the library and settings lists, and routes each session's start, exit and notify events to
 * window and tray behavior. The constructor binds pages to the Account, Social and Support
 * singletons, creates the tray icon and queues network refreshes on the dispatcher so startup is
 * not blocked. A 30-minute timer and window activation re-check idle sessions later. Most click
 * handlers call a session or singleton and show any returned error string in red, or a success
 * text in cyan. Settings are copied into controls once while Loading is true, so the change
 * handlers only save after loading ends.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Forms;
using System.Linq;
using RadioButton = System.Windows.Controls.RadioButton;
using MessageBox = System.Windows.MessageBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace BelsaFen
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Session shown on the home page. OnGameSelected sets it and SessionOf falls back to it,
        /// and it stays null until a game is selected.
        /// </summary>
        GameSession Current;
        NotifyIcon Tray;
        /// <summary>
        /// Limits the tray hint balloon to at most one per run.
        /// </summary>
        bool TrayHintShown;
        /// <summary>
        /// Set when a game start hid the window to the tray. OnGameExited uses it to show the
        /// window again, and HideToTray uses it to skip the hint.
        /// </summary>
        bool HiddenForGame;
        /// <summary>
        /// Switches the sign-in form between signing in and creating an account, and is passed to
        /// Account.I.SignIn.
        /// </summary>
        bool Registering;
        /// <summary>
        /// Field initializers run before the constructor body, so this array exists when the lists
        /// bind to it. Both lists share these same session objects.
        /// </summary>
        readonly GameSession[] Sessions = Games.All.Select(G => new GameSession(G)).ToArray();
        /// <summary>
        /// Setting IsChecked in LoadSettings raises the controls' Checked handlers. Those handlers
        /// return early while this is true, so loading values does not save them straight back.
        /// </summary>
        bool Loading = true;

        /// <summary>
        /// Native call that asks Windows to trim this process's working set, used by TrimMemory.
        /// </summary>
        [DllImport("psapi.dll")]
        static extern bool EmptyWorkingSet(IntPtr Process);

        public MainWindow(bool StartHidden)
        {
            InitializeComponent();
            LauncherVersionText.Text = "launcher " + App.Version;
            AboutVersion.Text = Loc.F("LauncherVersion", App.Version);
            Library.ItemsSource = Sessions;
            GameSettings.ItemsSource = Sessions;
            foreach (GameSession S in Sessions)
            {
                S.GameStarted += OnGameStarted;
                S.GameExited += OnGameExited;
                S.Notify += ShowNotification;
            }
            // Runs after InitializeComponent because it writes to the named controls, and it
            // clears Loading when done.
            LoadSettings();
            CreateTray();
            ProfilePage.DataContext = Account.I;
            SocialPage.DataContext = Social.I;
            HelpPage.DataContext = Support.I;
            // BeginInvoke defers this work until after the constructor returns. The three
            // refreshes then run one after another, each awaited before the next starts.
            Dispatcher.BeginInvoke(new Action(async () => { await News.I.Refresh(); await Support.I.RefreshStatus(); await Account.I.LoadAvatars(); }));
            // Social calls this delegate to learn whether any session currently reports IsPlaying.
            Social.I.Playing = () => Sessions.Any(S => S.IsPlaying);
            Social.I.Notify += ShowNotification;
            Social.I.Start();
            // When Social replaces its Lines collection, a scroll-to-end handler is attached to
            // the new collection, so new chat lines keep the view at the bottom.
            Social.I.PropertyChanged += (_, E) =>
            {
                if (E.PropertyName == "Lines")
                    Social.I.Lines.CollectionChanged += (__, ___) => ChatScroll.ScrollToEnd();
            };
            AvatarButton.DataContext = Account.I;
            Dispatcher.BeginInvoke(new Action(async () => await Account.I.Restore()));
            // DrawFloor reads ActualWidth, which is only set after layout, so it waits for Loaded.
            Loaded += (_, __) => DrawFloor();
            // On a language change, the version text and tray menu are refreshed, since their
            // texts are set in code. The menu is rebuilt because its item labels are fixed when it
            // is created.
            Loc.I.PropertyChanged += (_, __) =>
            {
                AboutVersion.Text = Loc.F("LauncherVersion", App.Version);
                BuildTrayMenu();
            };
            Library.Loaded += (_, __) =>
            {
                // Restores the last played game. FindIndex returns -1 when LastGame matches no
                // session, and Math.Max turns that into 0, so the first game is checked instead.
                int I = Math.Max(0, Array.FindIndex(Sessions, S => S.Game.Id == Settings.Current.LastGame));
                if (Library.ItemContainerGenerator.ContainerFromIndex(I) is ContentPresenter P
                    && VisualChild<RadioButton>(P) is RadioButton R)
                    R.IsChecked = true;
            };
            // Hides and disposes the tray icon on exit so it is removed from the notification
            // area.
            System.Windows.Application.Current.Exit += (_, __) => { Tray.Visible = false; Tray.Dispose(); };
            // Checks every session once after startup, one at a time.
            Dispatcher.BeginInvoke(new Action(async () => { foreach (GameSession S in Sessions) await S.Check(); }));
            DispatcherTimer Timer = new DispatcherTimer();
            Timer.Interval = TimeSpan.FromMinutes(30);
            // Only idle sessions are re-checked, so sessions that are downloading or playing are
            // left alone. The account, news and status refreshes follow in sequence.
            Timer.Tick += async (_, __) =>
            {
                foreach (GameSession S in Sessions.Where(O => O.Idle)) await S.Check();
                await Account.I.Refresh();
                await News.I.Refresh();
                await Support.I.RefreshStatus();
            };
            Timer.Start();
            // Captured by the Activated handler below, which limits focus-triggered checks to one
            // per two minutes. With a check at 10:00, activations until 10:02 do nothing.
            DateTime LastFocusCheck = DateTime.UtcNow;
            Activated += async (_, __) =>
            {
                if (DateTime.UtcNow - LastFocusCheck < TimeSpan.FromMinutes(2)) return;
                LastFocusCheck = DateTime.UtcNow;
                foreach (GameSession S in Sessions.Where(O => O.Idle)) await S.Check();
            };
            // When started hidden, only the tray icon appears and memory is trimmed straight away;
            // otherwise the window is shown.
            if (StartHidden) TrimMemory();
            else Show();
        }

        /// <summary>
        /// Draws a perspective grid on Floor. The vertical lines start 72 px apart along the bottom
        /// edge, across three window widths centred on the window, and lean toward the centre at
        /// the top. Each top x equals Center + (X − Center) × Near / (Near + Height). With Height
        /// 100, Near is 70, so a line starting 144 px right of centre ends about 59 px right of
        /// centre.
        /// </summary>
        void DrawFloor()
        {
            double Width = ActualWidth, Height = Floor.Height;
            double Center = Width / 2, Near = Height * 0.7;
            StreamGeometry Upright = new StreamGeometry();
            using (StreamGeometryContext C = Upright.Open())
                for (double X = Center - Width * 1.5; X <= Center + Width * 1.5; X += 72)
                {
                    C.BeginFigure(new Point(X, Height), false, false);
                    C.LineTo(new Point(Center + (X - Center) * Near / (Near + Height), 0), true, false);
                }
            StreamGeometry Horizontal = new StreamGeometry();
            using (StreamGeometryContext C = Horizontal.Open())
                for (int I = 1; I <= 9; I++)
                {
                    // The nine horizontal lines are bunched toward the top. I = 1 gives about
                    // 0.019 × Height, I = 5 about 0.35 × Height, and I = 9 lands on the bottom
                    // edge.
                    double Y = Height * Math.Pow(I / 9.0, 1.8);
                    C.BeginFigure(new Point(0, Y), false, false);
                    C.LineTo(new Point(Width, Y), true, false);
                }
            // Freezing makes both geometries read-only before they are handed to the Path shapes.
            Upright.Freeze(); Horizontal.Freeze();
            Floor.Children.Add(new System.Windows.Shapes.Path { Data = Upright, Stroke = new SolidColorBrush(Color.FromArgb(80, 58, 232, 255)), StrokeThickness = 1 });
            Floor.Children.Add(new System.Windows.Shapes.Path { Data = Horizontal, Stroke = new SolidColorBrush(Color.FromArgb(80, 139, 92, 255)), StrokeThickness = 1 });
        }

        /// <summary>
        /// Depth-first search of the visual tree. Each child is tested before its own subtree is
        /// searched, and the first match of type T is returned, or null if there is none.
        /// </summary>
        static T VisualChild<T>(DependencyObject Parent) where T : DependencyObject
        {
            for (int I = 0; I < VisualTreeHelper.GetChildrenCount(Parent); I++)
            {
                DependencyObject Child = VisualTreeHelper.GetChild(Parent, I);
                if (Child is T Found) return Found;
                T Deeper = VisualChild<T>(Child);
                if (Deeper != null) return Deeper;
            }
            return null;
        }

        void OnGameSelected(object Sender, RoutedEventArgs E)
        {
            // The clicked library button carries its GameSession as DataContext, which becomes
            // Current and the home page's data.
            Current = (GameSession)((FrameworkElement)Sender).DataContext;
            HomePage.DataContext = Current;
            HomeTab.IsChecked = true;
            // Saves only when the selection changes, so re-clicking the same game does not rewrite
            // settings.
            if (Settings.Current.LastGame != Current.Game.Id)
            {
                Settings.Current.LastGame = Current.Game.Id;
                Settings.Current.Save();
            }
        }

        void OnTab(object Sender, RoutedEventArgs E)
        {
            // Tab Checked events can fire during InitializeComponent, before every page field is
            // assigned, so those calls return here.
            if (HomePage == null || ProfilePage == null || SettingsPage == null || SocialPage == null || HelpPage == null) return;
            HelpPage.Visibility = Sender == HelpTab ? Visibility.Visible : Visibility.Collapsed;
            // The status refresh is started but not awaited, so switching tabs is not delayed.
            if (Sender == HelpTab) Support.I.RefreshStatus();
            SocialPage.Visibility = Sender == SocialTab ? Visibility.Visible : Visibility.Collapsed;
            // Tells Social whether its page is on screen. On opening the page, the current friend
            // is selected again.
            Social.I.Viewing = Sender == SocialTab;
            if (Sender == SocialTab && Social.I.Selected != null) Social.I.Select(Social.I.Selected);
            HomePage.Visibility = Sender == HomeTab ? Visibility.Visible : Visibility.Collapsed;
            ProfilePage.Visibility = Sender == ProfileTab ? Visibility.Visible : Visibility.Collapsed;
            SettingsPage.Visibility = Sender == SettingsTab ? Visibility.Visible : Visibility.Collapsed;
            if (Sender == ProfileTab) Account.I.Refresh();
        }

        /// <summary>
        /// Buttons inside a game's template carry that session as DataContext. Buttons elsewhere
        /// have none, so they act on Current.
        /// </summary>
        GameSession SessionOf(object Sender)
        {
            return (((FrameworkElement)Sender).DataContext as GameSession) ?? Current;
        }

        async void OnAction(object Sender, RoutedEventArgs E)
        {
            await SessionOf(Sender).DoAction(this);
        }

        async void OnVerify(object Sender, RoutedEventArgs E)
        {
            // Calls Run with true and awaits it.
            await SessionOf(Sender).Run(true);
        }

        void OnOpenFolder(object Sender, RoutedEventArgs E)
        {
            SessionOf(Sender).OpenFolder();
        }

        void OnPatchNotes(object Sender, RoutedEventArgs E)
        {
            SessionOf(Sender).OpenPatchNotes();
        }

        async void OnChooseFolder(object Sender, RoutedEventArgs E)
        {
            GameSession S = SessionOf(Sender);
            // Re-checks the session only when ChooseFolder returns true.
            if (S.ChooseFolder(this, false)) await S.Check();
        }

        void OnAvatar(object Sender, RoutedEventArgs E)
        {
            ProfileTab.IsChecked = true;
        }

        async void OnAvatarPick(object Sender, RoutedEventArgs E)
        {
            // An empty or missing Tag is passed to SetAvatar as null. Errors are only logged, not
            // shown.
            string File = (string)((FrameworkElement)Sender).Tag;
            string Error = await Account.I.SetAvatar(string.IsNullOrEmpty(File) ? null : File);
            if (Error != null) Log.Info("avatar: " + Error);
        }

        void OnToggleRegister(object Sender, RoutedEventArgs E)
        {
            Registering = !Registering;
            // Each label switches between its sign-in and register text. The hint is shown only in
            // register mode, and any earlier error is hidden.
            SignInKicker.Content = Loc.T(Registering ? "RegisterTitle" : "SignInTitle");
            SignInButton.Content = Loc.T(Registering ? "CreateAccount" : "SignIn");
            ToggleRegister.Content = Loc.T(Registering ? "HaveAccount" : "NoAccount");
            SignInHint.Text = Loc.T("UsernameHint") + " · " + Loc.T("PasswordHint");
            SignInHint.Visibility = Registering ? Visibility.Visible : Visibility.Collapsed;
            SignInError.Visibility = Visibility.Collapsed;
        }

        void OnSignInKey(object Sender, KeyEventArgs E)
        {
            // Enter calls OnSignIn directly with null event args, which that handler never reads.
            if (E.Key == Key.Return) OnSignIn(Sender, null);
        }

        async void OnSignIn(object Sender, RoutedEventArgs E)
        {
            // The username is trimmed but the password is used exactly as typed. The handler
            // returns silently when either is empty.
            // Enter while a request is pending is ignored, as the disabled button is.
            if (!SignInButton.IsEnabled || UserBox.Text.Trim().Length == 0 || PassBox.Password.Length == 0) return;
            // The button stays disabled while the request is pending. Afterwards the password box
            // is cleared whether or not sign-in succeeded.
            SignInButton.IsEnabled = false;
            string Error = await Account.I.SignIn(UserBox.Text.Trim(), PassBox.Password, Registering);
            SignInButton.IsEnabled = true;
            PassBox.Clear();
            SignInError.Text = Error ?? "";
            SignInError.Visibility = Error == null ? Visibility.Collapsed : Visibility.Visible;
        }

        async void OnSignOut(object Sender, RoutedEventArgs E)
        {
            await Account.I.SignOut();
        }

        async void OnChangePassword(object Sender, RoutedEventArgs E)
        {
            // A mismatch between the new and confirm fields is reported locally, without calling
            // ChangePassword. All three boxes are cleared only on success.
            string Error = NewPass.Password != ConfirmPass.Password ? Loc.T("PasswordMismatch") : await Account.I.ChangePassword(CurrentPass.Password, NewPass.Password);
            if (Error == null)
            {
                CurrentPass.Clear();
                NewPass.Clear();
                ConfirmPass.Clear();
            }
            PasswordMessage.Text = Error ?? Loc.T("PasswordChanged");
            PasswordMessage.Foreground = Error == null ? (Brush)FindResource("Cyan") : new SolidColorBrush(Color.FromRgb(255, 77, 106));
            PasswordMessage.Visibility = Visibility.Visible;
        }

        void ShowSocialMessage(string Error, string Done = null)
        {
            // An error takes precedence over the success text. When both are null the text is
            // empty and the message is collapsed.
            SocialMessage.Text = Error ?? Done ?? "";
            SocialMessage.Foreground = Error != null ? new SolidColorBrush(Color.FromRgb(255, 77, 106)) : (Brush)FindResource("Cyan");
            SocialMessage.Visibility = SocialMessage.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        static string TagOf(object Sender) => ((FrameworkElement)Sender).Tag as string;

        async void OnAddFriend(object Sender, RoutedEventArgs E)
        {
            // The box is cleared only on success, and the success message names the trimmed
            // username.
            string Name = AddFriendBox.Text.Trim();
            if (Name.Length == 0) return;
            string Error = await Social.I.AddFriend(Name);
            if (Error == null) AddFriendBox.Clear();
            ShowSocialMessage(Error, Loc.F("RequestSent", Name));
        }

        void OnAddFriendKey(object Sender, KeyEventArgs E)
        {
            if (E.Key == Key.Return) OnAddFriend(Sender, null);
        }

        async void OnAcceptRequest(object Sender, RoutedEventArgs E)
        {
            ShowSocialMessage(await Social.I.Accept(TagOf(Sender)), null);
        }

        async void OnDeclineRequest(object Sender, RoutedEventArgs E)
        {
            ShowSocialMessage(await Social.I.Remove(TagOf(Sender)), null);
        }

        async void OnAcceptInvite(object Sender, RoutedEventArgs E)
        {
            // The inviter's name is read before the await, so the success message uses the name as
            // it was when the button was clicked.
            string From = Social.I.InviteFrom;
            ShowSocialMessage(await Social.I.AcceptInvite(), Loc.F("Joined", From));
        }

        async void OnDeclineInvite(object Sender, RoutedEventArgs E)
        {
            ShowSocialMessage(await Social.I.DeclineInvite(), null);
        }

        void OnFriendClick(object Sender, RoutedEventArgs E)
        {
            Social.I.Select((Friend)((FrameworkElement)Sender).Tag);
        }

        async void OnInviteFriend(object Sender, RoutedEventArgs E)
        {
            // Name is null when no friend is selected, and it is passed on unchanged.
            string Name = Social.I.Selected?.Username;
            ShowSocialMessage(await Social.I.InviteToParty(Name), Loc.F("InviteSent", Name));
        }

        async void OnRemoveFriend(object Sender, RoutedEventArgs E)
        {
            string Name = Social.I.Selected?.Username;
            // Returns without a request when no friend is selected or the answer is not Yes. After
            // a successful remove, the selection is cleared.
            if (Name == null || MessageBox.Show(this, Loc.T("RemoveFriend") + " " + Name + " ?", "ZalviLio", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            string Error = await Social.I.Remove(Name);
            if (Error == null) Social.I.Select(null);
            ShowSocialMessage(Error, null);
        }

        async void OnBlockFriend(object Sender, RoutedEventArgs E)
        {
            string Name = Social.I.Selected?.Username;
            if (Name == null || MessageBox.Show(this, Loc.T("Block") + " " + Name + " ?", "ZalviLio", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            string Error = await Social.I.Block(Name);
            if (Error == null) Social.I.Select(null);
            ShowSocialMessage(Error, null);
        }

        async void OnSendMessage(object Sender, RoutedEventArgs E)
        {
            string Text = ChatInput.Text;
            if (string.IsNullOrWhiteSpace(Text)) return;
            // The input is cleared before the send. If sending fails, the text is put back and the
            // error is shown.
            ChatInput.Clear();
            string Error = await Social.I.Send(Text);
            if (Error != null)
            {
                ChatInput.Text = Text;
                ShowSocialMessage(Error, null);
            }
        }

        void OnMessageKey(object Sender, KeyEventArgs E)
        {
            if (E.Key == Key.Return) OnSendMessage(Sender, null);
        }

        async void OnMyStatus(object Sender, RoutedEventArgs E)
        {
            // Returns early when MeAway is still null during window construction. Otherwise it
            // stores the manual away flag, then awaits a slow poll.
            if (MeAway == null) return;
            Social.I.ManualAway = MeAway.IsChecked == true;
            await Social.I.PollSlow();
        }

        void OnNewsLink(object Sender, RoutedEventArgs E)
        {
            string Url = TagOf(Sender);
            // Opens only absolute http or https URLs. Relative strings, other schemes and a
            // missing Tag are ignored.
            if (Url != null && Uri.TryCreate(Url, UriKind.Absolute, out Uri Link)
                && (Link.Scheme == Uri.UriSchemeHttp || Link.Scheme == Uri.UriSchemeHttps))
                Process.Start(Link.AbsoluteUri);
        }

        void OnWebsite(object Sender, RoutedEventArgs E)
        {
            Process.Start(News.Site);
        }

        void OnStatusDot(object Sender, System.Windows.Input.MouseButtonEventArgs E)
        {
            HelpTab.IsChecked = true;
        }

        async void OnRefreshStatus(object Sender, RoutedEventArgs E)
        {
            await Support.I.RefreshStatus();
        }

        void OnCopyDiagnostic(object Sender, RoutedEventArgs E)
        {
            // Copies the diagnostic text built from all sessions to the clipboard.
            System.Windows.Clipboard.SetText(Support.Diagnostic(Sessions));
            DiagnosticMessage.Text = Loc.T("Copied");
            DiagnosticMessage.Visibility = Visibility.Visible;
        }

        async void OnSendReport(object Sender, RoutedEventArgs E)
        {
            // Expects one category button to be checked, since First throws when none is.
            string Category = ReportCategories.Children.OfType<RadioButton>().First(R => R.IsChecked == true).Tag as string;
            SendReportButton.IsEnabled = false;
            (string Error, long Id) = await Support.I.Send(Category, ReportText.Text, AttachDiagnostic.IsChecked == true ? Support.Diagnostic(Sessions) : null);
            SendReportButton.IsEnabled = true;
            if (Error == null) ReportText.Clear();
            ReportMessage.Text = Error ?? Loc.F("ReportSent", Id);
            ReportMessage.Foreground = Error != null ? new SolidColorBrush(Color.FromRgb(255, 77, 106)) : (Brush)FindResource("Cyan");
            ReportMessage.Visibility = Visibility.Visible;
        }

        void LoadSettings()
        {
            Settings S = Settings.Current;
            (S.Language == "fr" ? LangFr : LangEn).IsChecked = true;
            StartWithWindowsBox.IsChecked = S.StartWithWindows;
            StartMinimizedBox.IsChecked = S.StartMinimized;
            CloseToTrayBox.IsChecked = S.CloseToTray;
            NotificationsBox.IsChecked = S.Notifications;
            (S.WhenPlaying == OnGameLaunch.Close ? PlayClose : S.WhenPlaying == OnGameLaunch.Keep ? PlayKeep : PlayTray).IsChecked = true;
            // The speed button is found by comparing its Tag string to the limit's ToString, so a
            // limit of 10 matches Tag "10". If no Tag matches, the first child is used.
            RadioButton Speed = SpeedChoices.Children.OfType<RadioButton>().FirstOrDefault(R => (string)R.Tag == S.DownloadLimitMBps.ToString()) ?? (RadioButton)SpeedChoices.Children[0];
            Speed.IsChecked = true;
            Loading = false;
        }

        void OnSettingChanged(object Sender, RoutedEventArgs E)
        {
            if (Loading) return;
            Settings S = Settings.Current;
            // Reads every option from the controls and saves the whole set on each change.
            // WhenPlaying becomes Tray when neither Close nor Keep is checked.
            S.StartWithWindows = StartWithWindowsBox.IsChecked == true;
            S.StartMinimized = StartMinimizedBox.IsChecked == true;
            S.CloseToTray = CloseToTrayBox.IsChecked == true;
            S.Notifications = NotificationsBox.IsChecked == true;
            S.WhenPlaying = PlayClose.IsChecked == true ? OnGameLaunch.Close : PlayKeep.IsChecked == true ? OnGameLaunch.Keep : OnGameLaunch.Tray;
            S.Save();
        }

        void OnSpeed(object Sender, RoutedEventArgs E)
        {
            if (Loading) return;
            // The button Tag is parsed as the limit in whole units.
            Settings.Current.DownloadLimitMBps = int.Parse((string)((FrameworkElement)Sender).Tag);
            Settings.Current.Save();
        }

        async void OnUninstall(object Sender, RoutedEventArgs E)
        {
            await SessionOf(Sender).Uninstall(this);
        }

        void OnLanguage(object Sender, RoutedEventArgs E)
        {
            if (Loading) return;
            // Saves the choice before calling Loc.I.Changed.
            Settings.Current.Language = Sender == LangFr ? "fr" : "en";
            Settings.Current.Save();
            Loc.I.Changed();
        }

        void OnOpenLogs(object Sender, RoutedEventArgs E)
        {
            // Creates the log folder if needed, so Explorer opens an existing path.
            Directory.CreateDirectory(Log.Folder);
            Process.Start("explorer.exe", Log.Folder);
        }

        void CreateTray()
        {
            Tray = new NotifyIcon();
            // Uses the icon embedded in the running executable.
            Tray.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule.FileName);
            Tray.Text = "ZalviLio";
            Tray.Visible = true;
            // A left click restores the window, while a right click opens the context menu.
            Tray.MouseClick += (_, E) => { if (E.Button == MouseButtons.Left) ShowFromTray(); };
            BuildTrayMenu();
        }

        void BuildTrayMenu()
        {
            ContextMenuStrip Menu = new ContextMenuStrip();
            Menu.Items.Add(Loc.T("TrayOpen"), null, (_, __) => ShowFromTray());
            Menu.Items.Add(Loc.T("TrayQuit"), null, (_, __) => QuitLauncher(true));
            // The previous menu is disposed before it is replaced, because BuildTrayMenu runs
            // again on each language change.
            Tray.ContextMenuStrip?.Dispose();
            Tray.ContextMenuStrip = Menu;
        }

        void ShowNotification(string Message)
        {
            // Balloons appear only when notifications are on and the window is hidden or
            // minimized. They use a 4000 ms timeout.
            if (!Settings.Current.Notifications) return;
            if (!IsVisible || WindowState == WindowState.Minimized)
                Tray.ShowBalloonTip(4000, "ZalviLio", Message, ToolTipIcon.Info);
        }

        void HideToTray()
        {
            Hide();
            // The hint is shown at most once, and not when the window is being hidden for a game.
            if (!TrayHintShown && Settings.Current.Notifications && !HiddenForGame)
            {
                TrayHintShown = true;
                Tray.ShowBalloonTip(3000, "ZalviLio", Loc.T("TrayHint"), ToolTipIcon.None);
            }
            TrimMemory();
        }

        public void ShowFromTray()
        {
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Runs a full collection, waits for finalizers, then empties the working set, so the
        /// launcher holds little physical memory while idle or hidden.
        /// </summary>
        static void TrimMemory()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            EmptyWorkingSet(Process.GetCurrentProcess().Handle);
        }

        void OnGameStarted(GameSession S)
        {
            // Lowers launcher priority while a game runs. Settings then choose whether the window
            // hides to the tray, the launcher quits without asking, or the window is minimized.
            Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal;
            switch (Settings.Current.WhenPlaying)
            {
                case OnGameLaunch.Tray:
                    HiddenForGame = true;
                    HideToTray();
                    break;
                case OnGameLaunch.Close:
                    QuitLauncher(false);
                    break;
                default:
                    WindowState = WindowState.Minimized;
                    TrimMemory();
                    break;
            }
        }

        void OnGameExited(GameSession S)
        {
            // Normal priority returns only when no session is still playing.
            if (!Sessions.Any(O => O.IsPlaying))
                Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.Normal;
            // A window hidden for the game is shown again. With the Keep option, a minimized
            // window is restored; other cases are left as they are.
            if (HiddenForGame)
            {
                HiddenForGame = false;
                ShowFromTray();
                return;
            }
            if (WindowState == WindowState.Minimized && Settings.Current.WhenPlaying == OnGameLaunch.Keep)
                WindowState = WindowState.Normal;
        }

        void QuitLauncher(bool Ask)
        {
            // With Ask, confirmation is requested only while some session is busy, and the window
            // is shown first so the dialog is visible. Game-launch quitting passes false and skips
            // it.
            if (Ask)
            {
                bool Busy = Sessions.Any(S => S.IsBusy);
                if (Busy)
                {
                    ShowFromTray();
                    if (MessageBox.Show(this, Loc.T("QuitDuringUpdate"), "ZalviLio", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                        return;
                }
            }
            // Every session's update is cancelled before App.Quit.
            foreach (GameSession S in Sessions) S.CancelUpdate();
            App.Quit();
        }

        void OnDrag(object S, MouseButtonEventArgs E) { if (E.ButtonState == MouseButtonState.Pressed) DragMove(); }
        void OnMinimize(object S, RoutedEventArgs E) { WindowState = WindowState.Minimized; }
        void OnClose(object S, RoutedEventArgs E)
        {
            // Hides to the tray or quits, depending on the CloseToTray setting.
            if (Settings.Current.CloseToTray) HideToTray(); else QuitLauncher(true);
        }

        protected override void OnClosing(CancelEventArgs E)
        {
            // Once App.Quitting is set, the close goes ahead. Otherwise it is cancelled and routed
            // through OnClose, so Alt+F4 follows the tray setting too.
            if (App.Quitting) return;
            E.Cancel = true;
            OnClose(this, null);
        }
    }
}
