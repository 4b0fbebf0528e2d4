/*
 * Runs the launcher's borderless main window, which first checks for a newer launcher, then
 * updates the game files, and only then enables PLAY to start the client. Update work runs on one
 * BackgroundWorker and news/event loading on another. Both report back through completion handlers
 * on the UI thread, and a 50 ms timer moves the worker's queued progress text into the footer.
 * Visible text is stored as English keys and retranslated through Language.T whenever the language
 * changes. A second tab swaps the news area for a month calendar of feed events. A --preview mode
 * renders both tabs to image files with a JSON of layout checks.
 */
using System;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Security.Cryptography;
using System.Linq;
using System.Net.NetworkInformation;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Media;
using System.Windows.Forms;

namespace Brarero {
    /// <summary>
    /// Lays out every control at fixed design coordinates on a 1120×750 canvas, multiplied by one
    /// scale factor computed once in the constructor.
    /// </summary>
    public class SkinWindow : Form {
        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int m, int w, int l);
        /// <summary>
        /// Texts of these labels are set in code from feed data or status keys, so most of them are
        /// left out of the automatic caption translation.
        /// </summary>
        readonly Label status = new Label(), version = new Label(), online = new Label(), newsTitle = new Label(), newsDate = new Label(), page = new Label(), monthLabel = new Label(), percent = new Label();
        readonly Label boostCreatureName = new Label(), boostBossName = new Label();
        readonly PictureBox boostCreatureImage = new BoostSprite(), boostBossImage = new BoostSprite();
        readonly NewsText newsBody = new NewsText();
        readonly SkinProgress bar = new SkinProgress();
        readonly SkinButton play = new SkinButton();
        readonly SkinButton calendarButton = new SkinButton { GoldBorder = true };
        readonly SkinButton feedRetry = new SkinButton();
        readonly Panel eventsView = new SkinPanel { GoldBorder = true };
        readonly TableLayoutPanel calendar = new CalendarGrid();
        /// <summary>
        /// Ticks once a second but only refreshes the server clock while the window is visible, not
        /// minimized and showing the events tab.
        /// </summary>
        readonly System.Windows.Forms.Timer clockTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        readonly Label serverClock = new Label(), calendarHelp = new Label();
        readonly Label[] weekdays = new Label[7];
        /// <summary>
        /// Six weeks of seven days, so any month fits in the grid together with padding days from
        /// the months around it.
        /// </summary>
        readonly CalendarDay[] dates = new CalendarDay[42];
        /// <summary>
        /// Holds the chosen client folder as plain text; the saved language file sits in the same
        /// folder (see LanguagePath).
        /// </summary>
        readonly string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoltaLin", "folder.txt");
        /// <summary>
        /// Runs either the launcher self-check or the game file update. Progress goes through
        /// QueueProgress rather than ReportProgress.
        /// </summary>
        readonly BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };
        readonly BackgroundWorker feedWorker = new BackgroundWorker();
        /// <summary>
        /// When the constructor receives no loader, this falls back to FeedClient.Load.
        /// </summary>
        readonly Func<LauncherFeed> feedLoader;
        /// <summary>
        /// Optional replacement for the update step; when set it is used in place of both the
        /// self-update and the game updater.
        /// </summary>
        readonly Func<Action<string,int>,object> updateRunner;
        /// <summary>
        /// 300000 ms is five minutes; each tick re-evaluates the boosted entries and asks for a
        /// fresh feed.
        /// </summary>
        readonly System.Windows.Forms.Timer refresh = new System.Windows.Forms.Timer { Interval = 300000 };
        readonly ToolTip tips = new ToolTip { AutoPopDelay = 15000 };
        readonly System.Windows.Forms.Timer progressTimer = new System.Windows.Forms.Timer { Interval = 50 };
        /// <summary>
        /// While the game is running, retries Check every two seconds until the update can go
        /// ahead.
        /// </summary>
        readonly System.Windows.Forms.Timer gameWaitTimer = new System.Windows.Forms.Timer { Interval = 2000 };
        /// <summary>
        /// Guards pendingStatus and pendingPercent, which the worker thread writes and the UI timer
        /// reads. A null pendingStatus means nothing new is waiting.
        /// </summary>
        readonly object progressLock = new object();
        string pendingStatus;
        int pendingPercent;
        readonly string[] args;
        readonly float scale;
        Image artwork;
        readonly Artwork hero;
        /// <summary>
        /// Maps each generic label or button to its English text, so ChangeLanguage can retranslate
        /// from the source instead of from already translated text.
        /// </summary>
        readonly Dictionary<Control, string> captions = new Dictionary<Control, string>();
        readonly List<SkinButton> flags = new List<SkinButton>();
        /// <summary>
        /// statusSource and playSource keep the untranslated keys last shown, so a language switch
        /// can translate them again.
        /// </summary>
        string lang = "en", statusSource = "Preparing automatic updates...", playSource = "UPDATING";
        bool feedFailed, feedLoading;
        LauncherFeed feed;
        string root;
        /// <summary>
        /// ready means game files are verified and PLAY launches. launcherChecked means the
        /// self-update step is done, so the worker runs the game updater next. handoff lets the
        /// form close while the worker is still busy.
        /// </summary>
        bool ready, launcherChecked, handoff;
        readonly bool preview;
        /// <summary>
        /// Index into feed.news of the item shown; News keeps it within the array length.
        /// </summary>
        int newsIndex;
        Control[] newsControls;
        /// <summary>
        /// First day of the month shown in the calendar, taken from server time rather than local
        /// time.
        /// </summary>
        DateTime month = new DateTime(FeedClient.ServerNow().Year, FeedClient.ServerNow().Month, 1);
        string LanguagePath { get { return Path.Combine(Path.GetDirectoryName(settings), "language.txt"); } }
        string T(string value) { return Language.T(lang, value); }
        /// <summary>
        /// Stores the key, shows its translation, and mirrors it into a tooltip because the label
        /// may cut long text with an ellipsis.
        /// </summary>
        void Status(string value) { statusSource = value; status.Text = T(value); tips.SetToolTip(status, status.Text); }
        /// <summary>
        /// PLAY gets a 27 px bold font; every other state uses 19 px.
        /// </summary>
        void PlayText(string value) { playSource = value; play.Text = T(value); play.Font = F(value == "PLAY" ? 27 : 19, true); }
        void Online() {
            // A failed feed wins over a cached one, so after a failed refresh this shows the
            // unavailable text even if older data is still on screen.
            online.Text = feedFailed ? T("NEWS TEMPORARILY UNAVAILABLE") : feed != null
                ? (feed.online.HasValue ? feed.online + " " + T("PLAYERS ONLINE") : T("ONLINE COUNT UNAVAILABLE"))
                : T("CONNECTING TO BRARERO...");
            tips.SetToolTip(online, online.Text);
        }
        /// <summary>
        /// Shows RETRY only after a failure and disables it while a load is in flight. The help
        /// line below the calendar follows the same state.
        /// </summary>
        void FeedControls() {
            feedRetry.Visible = feedFailed;
            feedRetry.Enabled = !feedLoading;
            feedRetry.Text = T(feedLoading ? "CONNECTING..." : "RETRY");
            calendarHelp.Text = T(feedFailed
                ? (feed == null ? "Unable to load events. Select RETRY to reconnect." : "Showing previously loaded events. Select RETRY to refresh.")
                : (feedLoading && feed == null ? "Loading official news and updates..." : "Select a date for event details. All times use BRT (UTC-3)."));
            Online();
        }
        /// <summary>
        /// Retranslates captions, flag outlines, status, button, feed texts, boosted names, the
        /// current news item and the calendar, in that order. The choice is then saved unless in
        /// preview mode.
        /// </summary>
        void ChangeLanguage(string value) {
            lang = Language.Normalize(value);
            foreach (KeyValuePair<Control,string> item in captions) item.Key.Text = T(item.Value);
            foreach (SkinButton flag in flags) flag.Outline = flag.Flag == lang;
            calendarButton.AccessibleName = T("EVENT CALENDAR"); tips.SetToolTip(calendarButton, calendarButton.AccessibleName);
            Status(statusSource); PlayText(playSource); FeedControls(); BoostControls(); News(0); Calendar();
            // A language file that cannot be written is ignored; the choice then only lasts for
            // this session.
            if (!preview) { try { Language.Save(LanguagePath, lang); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }
        /// <summary>
        /// Rounds a design coordinate to screen pixels, e.g. with scale 0.928, S(1120) =
        /// round(1039.36) = 1039.
        /// </summary>
        int S(float v) { return (int)Math.Round(v * scale); }
        /// <summary>
        /// Font sizes are in pixels and scaled the same way as positions, so text keeps its
        /// proportion to the artwork.
        /// </summary>
        Font F(float px, bool bold = false, string name = "Segoe UI") { return new Font(name, px * scale, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel); }
        /// <summary>
        /// Adds the control to the given parent, or to the form itself when parent is null.
        /// </summary>
        void Place(Control c, int x, int y, int w, int h, Control parent = null) { c.SetBounds(S(x), S(y), S(w), S(h)); (parent ?? this).Controls.Add(c); }
        /// <summary>
        /// Copies the parent's back color so labels blend into panels; top-level labels use the
        /// window background.
        /// </summary>
        void Label(Label c, string text, int x, int y, int w, int h, float px, bool bold = false, Control parent = null) { c.Text = text; c.Font = F(px, bold); c.ForeColor = Skin.Ink; c.BackColor = parent == null ? Skin.Background : parent.BackColor; c.AutoEllipsis = true; Place(c, x, y, w, h, parent); }
        SkinButton Button(string text, int x, int y, int w, int h, Action action, Control parent = null, bool outline = false) {
            var b = new SkinButton { Text = text, Font = F(15, true), ForeColor = Skin.Cream, Outline = outline };
            Place(b, x, y, w, h, parent); b.Click += (s,e) => action(); return b;
        }
        public SkinWindow(string[] arguments) : this(arguments, null, null) { }
        /// <summary>
        /// The two delegates let callers inject a feed source and an update step; the public
        /// constructor passes null for both.
        /// </summary>
        internal SkinWindow(string[] arguments, Func<LauncherFeed> loadFeed, Func<Action<string,int>,object> runUpdate) {
            feedLoader = loadFeed ?? new Func<LauncherFeed>(FeedClient.Load);
            updateRunner = runUpdate;
            args = arguments;
            // Preview needs a second argument because Shown passes args[1] to Preview as the
            // output image path.
            preview = args.Length >= 2 && args[0]=="--preview";
            string langArg = args.FirstOrDefault(a=>a.StartsWith("--lang="));
            // Language comes from a --lang= argument first, then English in preview, otherwise the
            // saved choice.
            lang = langArg != null ? Language.Normalize(langArg.Substring(7)) : preview ? "en" : Language.Load(LanguagePath);
            var wa = Screen.PrimaryScreen.WorkingArea;
            float ratio = 1f;
            // Used only by visual fit tests.
            string scaleArg = args.FirstOrDefault(a=>a.StartsWith("--scale="));
            // If parsing fails, TryParse leaves ratio at 0, which the next line raises to 0.5.
            if (preview && scaleArg != null) float.TryParse(scaleArg.Substring(8), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out ratio);
            // Fits the window into the work area minus a 32 px margin, never above 1. Example: a
            // 1366×728 work area gives min(1.191, 0.928) = 0.928. In preview a --scale value can
            // only shrink this further, down to 0.5.
            scale = Math.Min(Math.Min(1f, Math.Min((wa.Width - 32f)/1120f, (wa.Height - 32f)/750f)), preview && scaleArg != null ? Math.Max(.5f, ratio) : 1f);
            // AutoScaleMode.None is required here: the .NET default (Font) would scale the
            // on-screen form up a second time with the system font's DPI (e.g. 96 -> 101),
            // while the cached background artwork keeps its original size, leaving the right
            // edge, the bottom edge and some texts outside the artwork.
            Text = "SoltaLin";
            AutoScaleMode = AutoScaleMode.None; FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterScreen;
            BackColor = Skin.Background; ForeColor = Skin.Cream; Font = F(15); DoubleBuffered = true;
            ClientSize = new Size(S(1120), S(750)); SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            // The artwork is copied into a new Bitmap so the resource stream can be closed, since
            // an image from Image.FromStream needs its stream kept open.
            using (Stream resource = typeof(Program).Assembly.GetManifestResourceStream("Brarero.skin")) using (Image sourceArtwork = Image.FromStream(resource)) artwork = new Bitmap(sourceArtwork);
            var brand = new Brand { AccessibleName = "BrareroOT" }; Place(brand, 502, 8, 116, 106);
            // The drag handler releases mouse capture and forwards a message to this window's
            // handle; it only reacts to the left button.
            MouseEventHandler drag = (s,e) => { if(e.Button==MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, 0xA1, 2, 0); } };
            brand.MouseDown += drag;
            // Only presses in the top 72 design pixels of the form itself use the drag handler;
            // child controls get their own mouse events.
            MouseDown += (s,e) => { if(e.Y < S(72)) drag(s,e); };
            Button("–", 1018, 42, 34, 34, () => WindowState = FormWindowState.Minimized).AccessibleName = "Minimize";
            Button("×", 1062, 42, 34, 34, () => Close()).AccessibleName = "Close";
            foreach (string code in new[]{"en","pt","es"}) {
                string selected = code;
                // Buttons step 55 design pixels apart, so EN, PT and ES sit at x = 24, 79 and 134.
                var b = Button(code.ToUpperInvariant(), 24 + flags.Count * 55, 42, 50, 34, () => ChangeLanguage(selected));
                b.Flag = code; b.Font = F(12, true);
                b.AccessibleName = code == "en" ? "English" : code == "pt" ? "Português" : "Español";
                tips.SetToolTip(b, b.AccessibleName); flags.Add(b);
            }
            Label(online, "CONNECTING TO BRARERO...", 648, 45, 349, 28, 12); online.TextAlign = ContentAlignment.MiddleRight;

            feedRetry.Font = F(13, true); feedRetry.AccessibleName = "Retry news and events"; Place(feedRetry, 202, 42, 168, 34);
            feedRetry.Visible = false; feedRetry.Click += (s,e) => RequestFeed();
            // The hero artwork is drawn from the full cached bitmap, which this form owns and
            // disposes.
            hero = new Artwork(artwork, new Rectangle(0,0,artwork.Width,artwork.Height)); Place(hero, 24, 134, 690, 388);
            var rightPanel = new SkinPanel { GoldBorder = true }; Place(rightPanel, 734, 134, 362, 471);
            var updates = new Label(); Label(updates, "LATEST UPDATES", 24, 23, 314, 33, 16, true, rightPanel); updates.ForeColor = Skin.Gold;
            rightPanel.Paint += (s,e) => Skin.Rule(e.Graphics, new Rectangle(S(24), S(64), S(314), 1));
            Label(newsDate, "Official news", 24, 80, 314, 23, 13, false, rightPanel); newsDate.ForeColor = Skin.Muted;
            Label(newsTitle, "Welcome to Brarero", 24, 108, 314, 64, 24, true, rightPanel); newsTitle.Font = F(24, true, "Georgia");
            newsBody.Font = F(17); newsBody.ForeColor = Skin.Ink; newsBody.Text = "Loading official news and updates...";
            Place(newsBody, 24, 180, 314, 217, rightPanel);
            // When no feed or no news is loaded, null is passed and FeedClient.NewsUrl decides the
            // target.
            Button("READ MORE", 24, 414, 137, 35, () => Open(FeedClient.NewsUrl(feed != null && feed.news.Length>0 ? feed.news[newsIndex].url : null)), rightPanel);
            Button("‹", 215, 414, 36, 35, () => News(-1), rightPanel); Button("›", 302, 414, 36, 35, () => News(1), rightPanel);
            Label(page, "", 253, 415, 47, 33, 13, false, rightPanel); page.TextAlign = ContentAlignment.MiddleCenter;

            var boostPanel = new SkinPanel { BackColor = Skin.Surface }; Place(boostPanel, 24, 535, 690, 70);
            // Builds two identical columns, creature at x = 15 and boss at x = 357, each with a
            // heading, a 52 px image and a name.
            foreach (bool boss in new[]{false,true}) {
                int x = boss ? 357 : 15;
                var part = new Label(); Label(part, boss ? "BOOSTED BOSS" : "BOOSTED CREATURE", x + 65, 9, 242, 19, 12, true, boostPanel);
                part.ForeColor = Skin.Accent;
                // The fields are typed as PictureBox but hold BoostSprite instances; BoostControls
                // casts them back to set frames.
                var image = boss ? boostBossImage : boostCreatureImage; image.BackColor = Skin.Surface; image.SizeMode = PictureBoxSizeMode.Zoom; Place(image, x, 9, 52, 52, boostPanel);
                var name = boss ? boostBossName : boostCreatureName;
                Label(name, "", x + 65, 28, 242, 31, 17, true, boostPanel); name.TextAlign = ContentAlignment.MiddleLeft;
                name.AccessibleName = boss ? "Boosted boss" : "Boosted creature";
            }
            var discord = Button("DISCORD", 24, 701, 120, 31, () => Open("https://discord.gg/example-invite")); discord.Glyph = "discord"; discord.Font = F(12, true); discord.AccessibleName = "Discord"; tips.SetToolTip(discord, T("Join the Brarero community"));
            var website = Button("WEBSITE", 154, 701, 106, 31, () => Open("https://brarero.example/")); website.Glyph = "world"; website.Font = F(12, true); website.AccessibleName = "Website";
            var coins = Button("COINS", 270, 701, 116, 31, () => Open("https://brarero.example/shop.php")); coins.Glyph = "coins"; coins.Font = F(12, true); coins.AccessibleName = "Brarero Coins";
            discord.GoldBorder = website.GoldBorder = coins.GoldBorder = true;
            calendarButton.Glyph = "calendar"; Place(calendarButton, 398, 701, 38, 31);
            calendarButton.Click += (s,e) => ShowTab(!eventsView.Visible);
            eventsView.BackColor = Skin.Panel; Place(eventsView, 24, 132, 1072, 553); eventsView.Visible = false;
            // Month navigation only changes the month field and redraws; events come from the
            // already loaded feed.
            Button("‹", 367, 18, 40, 33, () => { month = month.AddMonths(-1); Calendar(); }, eventsView, true);
            Button("›", 664, 18, 40, 33, () => { month = month.AddMonths(1); Calendar(); }, eventsView, true);
            monthLabel.Font = F(22, true, "Georgia"); monthLabel.ForeColor = Skin.Ink; monthLabel.BackColor = Skin.Panel; monthLabel.TextAlign = ContentAlignment.MiddleCenter;
            Place(monthLabel, 414, 17, 244, 33, eventsView);
            Label(serverClock, "", 807, 18, 242, 31, 13, false, eventsView); serverClock.ForeColor = Skin.Muted; serverClock.TextAlign = ContentAlignment.MiddleRight;
            calendar.ColumnCount = 7; calendar.RowCount = 7; calendar.CellBorderStyle = TableLayoutPanelCellBorderStyle.None; calendar.Padding = new Padding(1,1,0,0); calendar.BackColor = Skin.Border;
            for(int i=0;i<7;i++) { calendar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f/7)); calendar.RowStyles.Add(new RowStyle(SizeType.Percent,i==0 ? 7f : 15.5f)); }
            Place(calendar, 20, 66, 1032, 424, eventsView);
            InitializeCalendar();
            calendarHelp.Font = F(13); calendarHelp.ForeColor = Skin.Muted; calendarHelp.BackColor = Skin.Panel; calendarHelp.TextAlign = ContentAlignment.MiddleLeft;
            Place(calendarHelp, 20, 506, 850, 32, eventsView);
            Button("Close", 930, 506, 122, 32, () => ShowTab(false), eventsView, true);

            var footer = new SkinPanel { BackColor = Skin.Surface }; Place(footer, 24, 622, 1072, 65);
            // These are hidden as a group when the events tab is shown and restored when it
            // closes.
            newsControls = new Control[]{ hero, rightPanel, boostPanel, footer };
            Label(status, "Preparing automatic updates...", 22, 7, 720, 20, 15, true, footer);
            Label(version, "Launcher " + BuildInfo.DisplayVersion, 22, 44, 720, 16, 11, false, footer); version.ForeColor = Skin.Ink;
            Label(percent, "0%", 710, 22, 66, 22, 14, true, footer); percent.TextAlign = ContentAlignment.MiddleRight;
            Place(bar, 22, 29, 681, 9, footer);
            play.Primary = true; PlayText("UPDATING"); play.ForeColor = Skin.Cream; play.Enabled = false; Place(play, 800, 7, 251, 51, footer);
            // In preview without an injected runner PLAY does nothing. After a verified update it
            // launches; otherwise it acts as RETRY, reloading the feed and restarting the update.
            play.Click += (s,e) => { if (preview && updateRunner == null) return; if (ready) Launch(); else { RequestFeed(); Check(); } };
            var credit = new Label();
            Label(credit, "Developed by Jordan Reyes", 448, 705, 224, 24, 12);
            credit.TextAlign = ContentAlignment.MiddleCenter;

            // Clips the window to a rounded frame; OnPaint draws the border just inside it.
            using (GraphicsPath p = Skin.Frame(new Rectangle(0,0,Width,Height), S(13))) Region = new Region(p);
            // Picks the step in order: injected runner, then the game updater for root once the
            // launcher is checked, else the launcher self-update. Updated expects an UpdateResult
            // or a LauncherUpdate back.
            worker.DoWork += (s,e) => e.Result = updateRunner != null ? updateRunner(QueueProgress) : launcherChecked ? new Updater(root, QueueProgress).Run("stable.json") : SelfUpdate.Prepare(QueueProgress);
            progressTimer.Tick += (s,e) => FlushProgress();
            worker.RunWorkerCompleted += Updated;
            gameWaitTimer.Tick += (s,e) => Check();
            feedWorker.DoWork += (s,e) => e.Result = feedLoader();
            feedWorker.RunWorkerCompleted += FeedUpdated;
            refresh.Tick += (s,e) => { BoostControls(); RequestFeed(); };
            // Closing is refused while an update runs, unless it is the handoff to a new launcher.
            FormClosing += (s,e) => { if (worker.IsBusy && !handoff) { e.Cancel = true; MessageBox.Show(this, T("Please wait until the update finishes before closing the launcher."), T("Updating"), MessageBoxButtons.OK, MessageBoxIcon.Information); } };
            FormClosed += (s,e) => { refresh.Stop(); progressTimer.Stop(); gameWaitTimer.Stop(); };
            ShowTab(false);
            // Controls that deliberately use an editorial font or dynamic data are not generic UI labels.
            // Every other visible label/button is enrolled automatically so future additions cannot be missed.
            var specialText = new Control[]{ status, version, online, newsTitle, newsDate, newsBody, monthLabel, page, percent, play, feedRetry, calendarHelp, boostCreatureName, boostBossName };
            // Must run after every control is built and before ChangeLanguage below, which
            // replaces these texts with translations. Calendar cells and empty controls are
            // skipped.
            foreach (Control c in Descendants(this)) if (!specialText.Contains(c) && !calendar.Contains(c) && !string.IsNullOrEmpty(c.Text)) captions[c] = c.Text;
            clockTimer.Tick += (s,e) => {
                if (!Visible || WindowState == FormWindowState.Minimized) return;
                if (eventsView.Visible) { string clock = FeedClient.ServerNow().ToString("yyyy-MM-dd  HH:mm") + " BRT"; if (serverClock.Text != clock) serverClock.Text = clock; }
            };
            clockTimer.Start();
            // Applies the start-up language to everything built so far and fills status, news and
            // calendar texts.
            ChangeLanguage(lang);
            // Argument handling waits until the window is shown so any message boxes have an owner
            // window.
            Shown += (s,e) => {
                if (preview) { Preview(args[1]); }
                else {
                    // After a completed self-update the new launcher acknowledges it, removes
                    // leftovers and skips straight to the game update.
                    if (args.Length == 2 && args[0] == "--complete-launcher-update") { SelfUpdate.Acknowledge(args[1]); SelfUpdate.CleanCompletedLegacyUpdates(); launcherChecked = true; }
                    else if (args.Length == 2 && args[0] == "--launcher-rollback") { launcherChecked = true; MessageBox.Show(this, T("The update could not finish. Your previous launcher has been restored.\nPlease try again later or download the launcher from brarero.example."), T("Launcher recovered")); }
                    else SelfUpdate.RecoverPending();
                    RequestFeed();
                    // root is only needed by the game updater, so it is resolved now only when the
                    // launcher step is already done. Otherwise Updated resolves it after the
                    // self-check.
                    refresh.Start(); if (launcherChecked) ResolveFolder(); Check();
                }
            };
        }
        /// <summary>
        /// Draws a one-pixel border along a slightly smaller rounded frame than the window Region
        /// so the line is not clipped.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e); e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath p = Skin.Frame(new Rectangle(1,1,Width-3,Height-3), S(12)))
            using (Pen pen = new Pen(Skin.Border)) e.Graphics.DrawPath(pen, p);
        }
        protected override void Dispose(bool disposing) {
            if (disposing) {
                clockTimer.Dispose();
                refresh.Dispose(); progressTimer.Dispose(); gameWaitTimer.Dispose(); tips.Dispose();
                // Sprite images and the artwork copy are owned here and freed with the form.
                if (boostCreatureImage.Image != null) boostCreatureImage.Image.Dispose(); if (boostBossImage.Image != null) boostBossImage.Image.Dispose();
                if (artwork != null) artwork.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Called from the worker thread; only the latest status and percent are kept, so values
        /// between two timer flushes are dropped.
        /// </summary>
        void QueueProgress(string text, int value) { lock (progressLock) { pendingStatus = text; pendingPercent = value; } }
        /// <summary>
        /// Runs on the UI thread from progressTimer. Taking the text and nulling it under the lock
        /// means each queued update is shown once.
        /// </summary>
        void FlushProgress() {
            string text;
            int value;
            lock (progressLock) { text = pendingStatus; value = pendingPercent; pendingStatus = null; }
            if (text != null && !IsDisposed) { Progress(value); Status(text); }
        }
        /// <summary>
        /// Clamps to 0–100, e.g. 130 shows 100% and -5 shows 0%.
        /// </summary>
        void Progress(int p) { bar.Value = Math.Max(0,Math.Min(100,p)); percent.Text = bar.Value + "%"; bar.Invalidate(); }
        /// <summary>
        /// Branches in order: game still running, any other error, end of the launcher check, and
        /// end of the game update.
        /// </summary>
        void Updated(object sender, RunWorkerCompletedEventArgs e) {
            if (IsDisposed) return;
            progressTimer.Stop(); FlushProgress();
            // A running game is not a failure; the wait timer keeps calling Check until the update
            // can run.
            if (e.Error is GameRunningException) {
                ready = false; PlayText("RETRY"); play.Enabled = true; Status("Waiting for the game to close...");
                version.Text = T(e.Error.Message); tips.SetToolTip(version, version.Text);
                gameWaitTimer.Start();
            } else if (e.Error != null) {
                // The full exception text goes to the tooltip while the label shows only its
                // message.
                ready = false; PlayText("RETRY"); play.Font = F(25,true,"Georgia"); play.Enabled = true; Status("Update could not finish. Select RETRY."); version.Text = e.Error.Message; tips.SetToolTip(version, e.Error.ToString());
            } else if (!launcherChecked) {
                // A LauncherUpdate result means a newer launcher is ready; null means the launcher
                // is current.
                LauncherUpdate launcherUpdate = e.Result as LauncherUpdate;
                if (launcherUpdate != null) {
                    // handoff is set before Close so the closing guard lets the form close even if
                    // the worker has not yet reported idle.
                    try { SelfUpdate.Handoff(launcherUpdate); handoff = true; Close(); }
                    catch (Exception exception) { Status("Unable to restart the launcher."); version.Text = exception.Message; PlayText("RETRY"); play.Enabled = true; }
                } else {
                    // Second pass: mark the launcher as checked, find the client folder, then run
                    // the worker again for the game files.
                    launcherChecked = true; ResolveFolder(); Check();
                }
            } else {
                UpdateResult r = (UpdateResult)e.Result; ready = true; play.Enabled = true; PlayText("PLAY"); Status("All files verified. Ready to play."); version.Text = "Launcher " + BuildInfo.DisplayVersion + "  |  Client " + r.version; Progress(100);
            }
        }
        /// <summary>
        /// The calendar is refreshed before it becomes visible so it shows the current feed and
        /// language.
        /// </summary>
        void ShowTab(bool events) {
            if (events) Calendar();
            eventsView.Visible = events;
            foreach (Control c in newsControls) c.Visible = !events;
            calendarButton.Outline = events; if (events) eventsView.BringToFront();
        }
        /// <summary>
        /// Only one feed load runs at a time; extra requests while busy are dropped.
        /// </summary>
        void RequestFeed() {
            if (IsDisposed || feedWorker.IsBusy) return;
            // Without cached data the news panel switches to the loading text straight away.
            feedLoading = true; FeedControls(); if (feed == null) News(0);
            feedWorker.RunWorkerAsync();
        }
        /// <summary>
        /// A failed load keeps any earlier feed on screen and only marks the failure.
        /// </summary>
        void FeedUpdated(object sender, RunWorkerCompletedEventArgs e) {
            if (IsDisposed) return;
            feedLoading = false;
            if (e.Error == null && !e.Cancelled) {
                feed = (LauncherFeed)e.Result; feedFailed = false; News(0); Calendar();
            } else { feedFailed = true; if (feed == null) News(0); }
            FeedControls(); BoostControls();
        }
        /// <summary>
        /// For each slot, shows the feed entry unless it is missing or past its reset time, in
        /// which case the fallback text and no image are shown.
        /// </summary>
        void BoostControls() {
            foreach (bool boss in new[]{false,true}) {
                BoostedEntry entry = (feed != null && feed.boosted != null) ? (boss ? feed.boosted.boss : feed.boosted.creature) : null;
                Label name = boss ? boostBossName : boostCreatureName;
                PictureBox image = boss ? boostBossImage : boostCreatureImage;
                long now = (long)(DateTime.UtcNow - new DateTime(1970,1,1)).TotalSeconds;
                // resetAt is compared in Unix seconds against the current UTC time.
                if (entry != null && entry.resetAt <= now) entry = null; // stale launcher cache; do not show a boost beyond its server reset day
                name.Text = entry == null ? T("Selection unavailable") : entry.name; tips.SetToolTip(name, name.Text);
                ((BoostSprite)image).SetFrames(entry == null ? null : entry.frames != null && entry.frames.Length > 0 ? entry.frames : string.IsNullOrEmpty(entry.image) ? null : new[]{entry.image});
            }
        }
        /// <summary>
        /// delta 0 re-renders the current item; ±1 pages with wrap-around.
        /// </summary>
        void News(int delta) {
            if (feed == null || feed.news.Length == 0) {
                newsTitle.Text = T("Welcome to Brarero"); newsDate.Text = T("Official news"); newsBody.Text = T(feedLoading ? "Loading official news and updates..." : feedFailed ? "Unable to load news and events. Select RETRY to reconnect." : "No updates have been published yet."); page.Text = "";
            } else {
                // Wraps both ways, e.g. with 3 items at index 0 and delta -1: (0 - 1 + 3) % 3 = 2.
                // It also clamps a stale index after the feed shrinks, e.g. 5 with 3 items gives
                // 2.
                newsIndex = (newsIndex + delta + feed.news.Length) % feed.news.Length; var n = feed.news[newsIndex]; NewsTranslation tr = null; if (lang != "en" && n.translations != null) n.translations.TryGetValue(lang, out tr);
                // A missing translation falls back to the English text, and the date then notes
                // that the original is shown.
                newsTitle.Text = tr == null ? n.title : tr.title; tips.SetToolTip(newsTitle, newsTitle.Text); newsDate.Text = n.date + (lang != "en" && tr == null ? " · " + T("Original in English") : ""); newsBody.Text = tr == null ? n.body : tr.body; newsBody.ResetScroll(); page.Text = (newsIndex + 1) + " / " + feed.news.Length;
            }
        }
        /// <summary>
        /// Builds the grid once: weekday headers in row 0 and 42 day cells in rows 1–6. Calendar
        /// only changes their contents later.
        /// </summary>
        void InitializeCalendar() {
            calendar.SuspendLayout();
            Padding cellMargin = new Padding(0, 0, 1, 1);
            for (int i=0;i<7;i++) {
                Label head = new Label { Dock = DockStyle.Fill, Margin = cellMargin, TextAlign = ContentAlignment.MiddleCenter, Font = F(13, true), ForeColor = Skin.Cream, BackColor = Skin.Accent };
                weekdays[i] = head; calendar.Controls.Add(head, i, 0);
            }
            for (int i=0;i<42;i++) {
                CalendarDay day = new CalendarDay { Dock = DockStyle.Fill, Margin = cellMargin, Font = F(12), BackColor = Skin.PaperLight, ForeColor = Skin.Ink };
                day.Click += DayClicked; dates[i] = day; calendar.Controls.Add(day, i % 7, i / 7 + 1);
            }
            calendar.ResumeLayout();
        }

        /// <summary>
        /// Returns every feed event that FeedClient.Overlaps places on this day; empty when no feed
        /// is loaded.
        /// </summary>
        CalendarEvent[] EventsOn(DateTime day) {
            return feed == null ? new CalendarEvent[0] : feed.events.Where(e => FeedClient.Overlaps(e, day)).ToArray();
        }
        void DayClicked(object sender, EventArgs e) {
            // The cell's Tag holds the date assigned by Calendar.
            DateTime day = (DateTime)((Control)sender).Tag; CalendarEvent[] items = EventsOn(day);
            string text = items.Length == 0 ? T("No events scheduled.") : string.Join("\n\n", items.Select(ev => ev.name + "\n" + ev.startText + " - " + ev.endText + " BRT\n" + ev.description));
            // Opens a modal dialog over the launcher, with the date title formatted for the chosen
            // language.
            using (Form detail = new Form { Text = day.ToString("dd MMMM yyyy", Language.Culture(lang)), StartPosition = FormStartPosition.CenterParent, ShowInTaskbar=false, MinimizeBox=false, MaximizeBox=false, BackColor = Skin.Background, ForeColor = Skin.Ink, ClientSize = new Size(S(480), S(280)) }) {
                // Event text is built with \n and converted to \r\n, because a multiline TextBox
                // breaks lines on \r\n.
                TextBox box = new TextBox { Dock = DockStyle.Fill, Multiline=true, ReadOnly=true, ScrollBars=ScrollBars.Vertical, BorderStyle=BorderStyle.None, BackColor=Skin.Panel, ForeColor=Skin.Ink, Font=F(16), Text=text.Replace("\n", "\r\n") };
                SkinButton close = new SkinButton { Dock = DockStyle.Bottom, Text=T("Close"), Height=S(37), DialogResult=DialogResult.OK };
                detail.Padding = new Padding(S(14)); detail.Controls.Add(box); detail.Controls.Add(close); detail.CancelButton = close; detail.ShowDialog(this);
            }
        }
        /// <summary>
        /// Fills all 42 cells with the six weeks that start on the Monday on or before the first of
        /// the shown month.
        /// </summary>
        void Calendar() {
            var now = FeedClient.ServerNow();
            serverClock.Text = now.ToString("yyyy-MM-dd  HH:mm") + " BRT";
            monthLabel.Text = month.ToString("MMMM yyyy", Language.Culture(lang)).ToUpperInvariant();
            string[] weekdaysText = lang == "pt" ? new[]{"SEG","TER","QUA","QUI","SEX","SÁB","DOM"} : lang == "es" ? new[]{"LUN","MAR","MIÉ","JUE","VIE","SÁB","DOM"} : new[]{"MON","TUE","WED","THU","FRI","SAT","SUN"};
            for (int i=0;i<7;i++) weekdays[i].Text = weekdaysText[i];
            // Steps back to Monday. Example: a month starting on Wednesday (DayOfWeek 3) gives (3
            // + 6) % 7 = 2 days back; a Sunday start gives 6.
            DateTime first = month.AddDays(-(((int)month.DayOfWeek + 6) % 7));
            DateTime today = FeedClient.ServerNow().Date;
            for(int i=0;i<42;i++) {
                DateTime day = first.AddDays(i); CalendarEvent[] items = EventsOn(day); var cell = dates[i];
                cell.Tag = day;
                cell.AccessibleName = day.ToString("dd MMMM yyyy", Language.Culture(lang));
                cell.Today = day.Date == today;
                cell.Events = items;
                cell.Overflow = lang == "pt" ? "mais" : lang == "es" ? "más" : "more";
                // Days from the neighbouring months are dimmed so the shown month stands out.
                cell.BackColor = day.Month == month.Month ? Skin.PaperLight : Skin.PaperDim;
                cell.ForeColor = day.Month==month.Month ? Skin.Ink : Skin.Muted;
                // Shows the day number, then the first event name and "+N" for the rest, e.g.
                // three events give "+2".
                cell.Text = day.Day + (items.Length>0 ? "\n"+items[0].name+(items.Length>1 ? " +"+(items.Length-1) : "") : "");
                cell.Invalidate();
                tips.SetToolTip(cell, items.Length==0 ? cell.AccessibleName : cell.AccessibleName + "\n" + string.Join("\n", items.Select(ev => ev.name)));
            }
        }
        /// <summary>
        /// Opens through the shell and reports any failure in a message box.
        /// </summary>
        void Open(string url) { try { Process.Start(new ProcessStartInfo(url){UseShellExecute=true}); } catch(Exception ex){ MessageBox.Show(this, ex.Message, T("Unable to open link")); } }
        /// <summary>
        /// Finds the client folder in order: a client beside the launcher, then a saved folder that
        /// still exists, then asking the user. The result is written to the settings file every
        /// time.
        /// </summary>
        void ResolveFolder() {
            string local = AppDomain.CurrentDomain.BaseDirectory;
            if (File.Exists(Path.Combine(local, "BrareroClient.exe"))) root = local;
            else if (File.Exists(settings)) { string saved=File.ReadAllText(settings).Trim(); if (Directory.Exists(saved)) root=saved; }
            if (root == null) {
                DialogResult choice = MessageBox.Show(this, T("Do you already have the Brarero client installed?\n\nYes: select its folder.\nNo: install in your local application folder."), T("Brarero installation"), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                // Yes opens a folder picker; cancelling it leaves root null, so the default folder
                // below is used.
                if (choice == DialogResult.Yes) using (FolderBrowserDialog dialog=new FolderBrowserDialog{Description=T("Select your Brarero client folder"),ShowNewFolderButton=true}) { if(dialog.ShowDialog(this)==DialogResult.OK) root=dialog.SelectedPath; }
                if (root == null) root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BrareroOT","Client");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(settings)); File.WriteAllText(settings, root);
        }
        /// <summary>
        /// Starts the worker for whichever step is due. Calls made while it runs are ignored.
        /// </summary>
        void Check() {
            if (worker.IsBusy) return;
            gameWaitTimer.Stop();
            // Drops progress left over from a previous run so it cannot overwrite the fresh
            // status.
            lock (progressLock) { pendingStatus = null; }
            ready = false; play.Enabled = false; PlayText("UPDATING"); Status(launcherChecked ? "Checking the latest Brarero release..." : "Checking launcher updates...");
            version.Text = "Launcher " + BuildInfo.DisplayVersion; tips.SetToolTip(version, null); Progress(0); progressTimer.Start(); worker.RunWorkerAsync();
        }
        /// <summary>
        /// Starting the client runs off the UI thread. The launcher closes once LaunchClient
        /// returns and stays open on failure.
        /// </summary>
        async void Launch() {
            play.Enabled = false; PlayText("STARTING"); Status("Waiting for the game window...");
            try {
                string clientFolder = root;
                // The --software-renderer argument is passed through to the client start.
                bool software = args.Contains("--software-renderer");
                await System.Threading.Tasks.Task.Run(() => ClientRenderer.LaunchClient(clientFolder, software));
                if (!IsDisposed) Close();
            } catch (Exception ex) {
                if (IsDisposed) return;
                play.Enabled = true; PlayText("PLAY"); Status("Unable to start Brarero");
                // A timeout means the client process exists but no window appeared, which gets its
                // own message; other errors show their own text.
                string message = ex is TimeoutException ? T("The client is running but its window has not appeared.") : ex.Message;
                MessageBox.Show(this, message + "\n\n" + T("Startup log:") + "\n" + ClientRenderer.StartupLogPath, T("Unable to start Brarero"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        // Visual-fit verification: opens the window with the builder's feed and saves
        // one frame of each tab, so the layout can be reviewed at native resolution.
        void Preview(string output) {
            // The feed is loaded synchronously here, and a failure shows the same fallback texts
            // as in normal use.
            try { feed = feedLoader(); feedFailed = false; }
            catch { feed = null; feedFailed = true; }
            News(0); Calendar(); BoostControls();
            Status("All files verified. Ready to play."); version.Text = "Launcher " + BuildInfo.DisplayVersion; FeedControls();
            Progress(100); PlayText("PLAY"); play.Enabled = true;
            // Polls every 120 ms until the hero animation has moved away from its first sampled
            // frame or 2.5 s have passed, then captures once.
            System.Windows.Forms.Timer sampleTimer = new System.Windows.Forms.Timer { Interval = 120 };
            Stopwatch started = Stopwatch.StartNew();
            int firstFrame = -1;
            sampleTimer.Tick += (_, __) => {
                int frame = hero.AnimationFrame;
                if (firstFrame < 0) firstFrame = frame;
                // A negative frame counts as not animated.
                bool moved = frame >= 0 && frame != firstFrame;
                if (!moved && started.ElapsedMilliseconds < 2500) return;
                sampleTimer.Dispose();
                SavePreview(output, moved);
            };
            sampleTimer.Start();
        }

        /// <summary>
        /// Captures the news tab, switches to events and captures again, switches back, and writes
        /// a JSON of checks beside the output. For example "shot.png" also produces
        /// "shot.events.png" and "shot.checks.json".
        /// </summary>
        void SavePreview(string output, bool animationPlayed) {
            bool newsVisible = newsBody.Visible && !eventsView.Visible;
            using (Bitmap bitmap = new Bitmap(Width, Height)) { DrawToBitmap(bitmap, ClientRectangle); bitmap.Save(output); }
            // PerformClick goes through the real button handler, so the checks cover the same
            // ShowTab path a user click takes.
            calendarButton.PerformClick();
            bool eventsVisible = eventsView.Visible && !newsBody.Visible;
            // Capture the live animation state while the events tab is showing.
            bool eventsPaused = !hero.AnimationRunning;
            using (Bitmap bitmap = new Bitmap(Width, Height)) { DrawToBitmap(bitmap, ClientRectangle); bitmap.Save(Path.ChangeExtension(output, "events.png")); }
            calendarButton.PerformClick(); // return to the default news tab
            bool newsRestored = newsBody.Visible && !eventsView.Visible;
            bool newsAnimating = hero.AnimationRunning;
            int frameCount = hero.PreviewFrameCount;
            int frameInterval = hero.PreviewFrameInterval;
            string motionFolder = args.FirstOrDefault(argument => argument.StartsWith("--motion=", StringComparison.Ordinal));
            // Cover frames are only written when --motion= is given and the animation was seen to
            // move.
            if (motionFolder != null && animationPlayed) SaveCoverFrames(motionFolder.Substring("--motion=".Length), frameCount);
            File.WriteAllText(Path.ChangeExtension(output, "checks.json"),
                Updater.Json.Serialize(new { newsCount = feed == null ? 0 : feed.news.Length, title = newsTitle.Text, bodyLength = newsBody.Text.Length, width = Width, height = Height, homeInitiallyVisible = newsVisible, calendarOpened = eventsVisible, homeRestored = newsRestored,
                    animationPlayed = animationPlayed, calendarPausedAnimation = eventsPaused, animationResumed = newsAnimating,
                    frameCount = frameCount, interval = frameInterval,
                    coverX = hero.Left, coverY = hero.Top, coverWidth = hero.Width, coverHeight = hero.Height }));
            // With --stay the window remains open after the captures.
            if (!args.Contains("--stay")) Close();
        }

        /// <summary>
        /// Saves every second animation frame as a zero-padded PNG (000, 002, …) and stops with an
        /// exception if a frame cannot be displayed.
        /// </summary>
        void SaveCoverFrames(string folder, int frameCount) {
            Directory.CreateDirectory(folder);
            using (Bitmap bitmap = new Bitmap(hero.Width, hero.Height)) {
                for (int frame = 0; frame < frameCount; frame += 2) {
                    if (!hero.DisplayPreviewFrame(frame)) throw new InvalidDataException("Unable to render the cover animation.");
                    hero.DrawToBitmap(bitmap, hero.ClientRectangle);
                    bitmap.Save(Path.Combine(folder, frame.ToString("D3") + ".png"));
                }
            }
        }

        /// <summary>
        /// Yields all controls below parent depth-first, each parent before its children.
        /// </summary>
        IEnumerable<Control> Descendants(Control parent) {
            foreach (Control child in parent.Controls) {
                yield return child;
                foreach (Control nested in Descendants(child)) yield return nested;
            }
        }
    }
}
