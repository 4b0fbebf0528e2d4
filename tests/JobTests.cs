// One test for each job the launcher does, through the window and classes as the launcher joins them.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using NUnit.Framework;
using static Brarero.Tests.Window;

namespace Brarero.Tests
{
    /// <summary>
    /// Each test works the launcher through its real window or classes, using the Feeds.Sample
    /// data. Show opens a window with a feed loader and, where given, an update step. Until waits
    /// for a condition to hold before the asserts that depend on the background load run.
    /// </summary>
    public class JobTests
    {
        [Test]
        public void StartBuildsTheSkinWindowWithItsArtwork()
        {
            // The three-argument constructor takes the switches, the feed loader and the update
            // step from Current(). The asserts only read what the constructor builds, so this
            // block does not wait for the feed.
            using (var window = new SkinWindow(new[] { "--lang=en" }, Feeds.Sample, Current()))
            {
                Assert.That(window.Text, Is.EqualTo("SoltaLin"));
                // The window is borderless with a fixed 1120 by 750 client area. The preview test
                // below expects the same width and height in its checks file.
                Assert.That(window.ClientSize, Is.EqualTo(new System.Drawing.Size(1120, 750)));
                Assert.That(window.FormBorderStyle, Is.EqualTo(FormBorderStyle.None));
                Assert.That(Get<System.Drawing.Image>(window, "artwork"), Is.Not.Null);
                // A hero artwork with more than one preview frame is animated. The preview test
                // later relies on this when it checks that the animation played and was paused.
                Assert.That(Get<Artwork>(window, "hero").PreviewFrameCount, Is.GreaterThan(1));
                // The whole control tree must hold exactly one Brand, so a second one placed
                // anywhere in the layout fails here.
                Assert.That(All(window).OfType<Brand>().Count(), Is.EqualTo(1));
            }
            // Artwork placed in a panel before the panel joins the form still finds the form whose
            // minimizing pauses it (Xvfb has no window manager to minimize with).
            using (var form = new Form())
            {
                // An 8 by 8 bitmap with a source rectangle covering all of it is enough to build
                // an Artwork for this check.
                var art = new Artwork(new System.Drawing.Bitmap(8, 8), new System.Drawing.Rectangle(0, 0, 8, 8)); var box = new Panel();
                // The order is the point of this block. The artwork joins the panel first, the
                // panel joins the form afterwards, and only then is the form shown. The artwork
                // must still end up running and resolve its owner to that form.
                box.Controls.Add(art); form.Controls.Add(box); form.Show();
                Assert.That(art.AnimationRunning, Is.True);
                Assert.That(Get<Form>(art, "owner"), Is.SameAs(form));
            }
        }

        [Test]
        public void NewsPagesWrapAndFallBackToEnglish()
        {
            // Starting with --lang=pt on the sample feed gives three news pages, and the first one
            // has a Portuguese title.
            using (var window = Show(new[] { "--lang=pt" }, Feeds.Sample))
            {
                Until(() => Get<LauncherFeed>(window, "feed") != null);
                Assert.That(Get<Label>(window, "newsTitle").Text, Is.EqualTo("Atualização de inverno"));
                // The page label reads "current / total", so the three sample posts start at "1 /
                // 3".
                Assert.That(Get<Label>(window, "page").Text, Is.EqualTo("1 / 3"));
                // Going back from the first page wraps to the last (1 to 3). Going forward from
                // the last wraps back to the first (3 to 1).
                Button(window, "‹").PerformClick();
                Assert.That(Get<Label>(window, "page").Text, Is.EqualTo("3 / 3"));
                Assert.That(Get<Label>(window, "newsTitle").Text, Is.EqualTo("Third post"));
                // The third post has no Portuguese translation, so its English title is shown. The
                // date line then adds the Portuguese note that the original is in English, after a
                // middle dot.
                Assert.That(Get<Label>(window, "newsDate").Text, Is.EqualTo("2026-12-03 · Original em inglês"));
                Button(window, "›").PerformClick();
                Assert.That(Get<Label>(window, "page").Text, Is.EqualTo("1 / 3"));
            }
        }

        [Test]
        public void CalendarOpensWithTodaysEventsAndCloses()
        {
            using (var window = Show(new[] { "--lang=en" }, Feeds.Sample))
            {
                Until(() => Get<LauncherFeed>(window, "feed") != null);
                // The calendar is opened only after Until has seen the feed loaded, so its day
                // cells already carry events.
                Get<SkinButton>(window, "calendarButton").PerformClick();
                Assert.That(Get<Panel>(window, "eventsView").Visible, Is.True);
                // Exactly one day cell is marked Today. Its Tag holds that cell's date, which must
                // equal the date from FeedClient.ServerNow rather than the local clock.
                var today = Get<CalendarDay[]>(window, "dates").Single(d => d.Today);
                Assert.That((DateTime)today.Tag, Is.EqualTo(FeedClient.ServerNow().Date));
                // The cell text is the day number, a line break, then an event name with the count
                // of further events. Three events today give "Raid +2".
                Assert.That(today.Text, Is.EqualTo(FeedClient.ServerNow().Day + "\nRaid +2"));
                Assert.That(today.Events.Length, Is.EqualTo(3));
                // Close on the events panel hides it and brings the news body back into view.
                Button(Get<Panel>(window, "eventsView"), "Close").PerformClick();
                Assert.That(Get<Panel>(window, "eventsView").Visible, Is.False);
                Assert.That(Get<NewsText>(window, "newsBody").Visible, Is.True);
            }
        }

        [Test]
        public void LanguageSwitchIsSavedAndTheArgumentOverridesIt()
        {
            // language.txt in Settings.Folder stores the chosen language. It is seeded with "en"
            // and the window is started with no arguments, so the saved value decides the
            // language.
            var file = Path.Combine(Settings.Folder, "language.txt");
            File.WriteAllText(file, "en");
            using (var window = Show(new string[0], Feeds.Sample))
            {
                Assert.That(Button(window, "READ MORE"), Is.Not.Null);
                // Clicking the Portuguese flag relabels the buttons at once, so READ MORE becomes
                // LER MAIS. It also outlines that flag and writes "pt" to the file.
                All(window).OfType<SkinButton>().Single(b => b.Flag == "pt").PerformClick();
                Assert.That(Button(window, "LER MAIS"), Is.Not.Null);
                Assert.That(All(window).OfType<SkinButton>().Single(b => b.Flag == "pt").Outline, Is.True);
                Assert.That(File.ReadAllText(file), Is.EqualTo("pt"));
            }
            // A --lang argument wins over the saved "pt": the window built with --lang=es holds
            // "es".
            using (var window = new SkinWindow(new[] { "--lang=es" }, Feeds.Sample, Current()))
                Assert.That(Get<string>(window, "lang"), Is.EqualTo("es"));
        }

        [Test]
        public void FailedFeedShowsRetryAndALaterLoadReplacesIt()
        {
            // The loader throws on its first call and returns the sample on every later call. The
            // startup load therefore fails and the retried load succeeds.
            int loads = 0;
            Func<LauncherFeed> loader = () => { if (loads++ == 0) throw new IOException("offline"); return Feeds.Sample(); };
            using (var window = Show(new[] { "--lang=en" }, loader))
            {
                var retry = Get<SkinButton>(window, "feedRetry");
                // The test waits for both the failure flag and the retry button becoming enabled.
                // PerformClick on a disabled button does nothing, so an earlier click would be
                // lost.
                Until(() => Get<bool>(window, "feedFailed") && retry.Enabled);
                Assert.That(retry.Visible && retry.Text == "RETRY", Is.True);
                // While the feed is down, the online label and the news body both show failure
                // text that points the user to RETRY.
                Assert.That(Get<Label>(window, "online").Text, Is.EqualTo("NEWS TEMPORARILY UNAVAILABLE"));
                Assert.That(Get<NewsText>(window, "newsBody").Text, Is.EqualTo("Unable to load news and events. Select RETRY to reconnect."));
                retry.PerformClick();
                // The test waits for feedLoading to be false as well as feed being set. That way
                // the asserts below see the finished load, including the sample's count of 142
                // players online.
                Until(() => Get<LauncherFeed>(window, "feed") != null && !Get<bool>(window, "feedLoading"));
                Assert.That(Get<Label>(window, "online").Text, Is.EqualTo("142 PLAYERS ONLINE"));
                Assert.That(retry.Visible, Is.False);
                Assert.That(Get<Label>(window, "newsTitle").Text, Is.EqualTo("Winter update"));
            }
        }

        [Test]
        public void StaleBoostIsHiddenAndAFreshOneShown()
        {
            // resetAt is a Unix time in seconds. Setting it 60 seconds in the past makes the
            // creature boost stale, while the boss boost stays current.
            var feed = Feeds.Sample(); feed.boosted.creature.resetAt = Feeds.Unix(DateTime.UtcNow) - 60;
            using (var window = Show(new[] { "--lang=en" }, () => feed))
            {
                Until(() => Get<LauncherFeed>(window, "feed") != null);
                // The stale creature shows "Selection unavailable" and no picture. The fresh boss
                // keeps its name and image.
                Assert.That(Get<Label>(window, "boostCreatureName").Text, Is.EqualTo("Selection unavailable"));
                Assert.That(Get<PictureBox>(window, "boostCreatureImage").Image, Is.Null);
                Assert.That(Get<Label>(window, "boostBossName").Text, Is.EqualTo("Ember Lord"));
                Assert.That(Get<PictureBox>(window, "boostBossImage").Image, Is.Not.Null);
            }
        }

        [Test]
        public void SelfUpdateStagesAVerifiedNewerLauncherOnly()
        {
            // The release describes the test assembly's own bytes at BuildInfo.Version, with the
            // hash from Updater.Hash.
            var exe = File.ReadAllBytes(typeof(SkinWindow).Assembly.Location); var sha = Updater.Hash(exe);
            var release = new LauncherRelease { schema = 1, build = BuildInfo.Version, version = BuildInfo.Release, sha256 = sha, file = "objects/" + sha + ".exe", size = exe.Length };
            // served maps each relative path the fetch function is asked for to its bytes. It
            // holds the signed envelope and the binary under objects/<sha>.exe.
            var served = new Dictionary<string, byte[]> { { "stable.json", Signing.Envelope(release) }, { release.file, exe } };
            // The target gets a copy of the same bytes, so the plan's oldHash must equal the
            // release hash.
            var target = Path.Combine(Settings.Temp(), "SoltaLin.exe"); File.WriteAllBytes(target, exe);
            var update = SelfUpdate.Prepare((path, max) => served[path], Signing.Public, "3.0.0.0", target, (text, percent) => { });
            // The stage is a folder directly under SelfUpdate.Cache. It holds the exact signed
            // bytes as release.json, the binary as candidate.exe, and plan.json naming the target
            // and its current hash.
            Assert.That(Path.GetDirectoryName(update.stage), Is.EqualTo(SelfUpdate.Cache));
            Assert.That(File.ReadAllBytes(Path.Combine(update.stage, "release.json")), Is.EqualTo(served["stable.json"]));
            Assert.That(Updater.HashFile(Path.Combine(update.stage, "candidate.exe")), Is.EqualTo(sha));
            var plan = Updater.Json.Deserialize<LauncherPlan>(File.ReadAllText(Path.Combine(update.stage, "plan.json")));
            Assert.That(plan.target, Is.EqualTo(target));
            Assert.That(plan.oldHash, Is.EqualTo(sha));
            Assert.That(SelfUpdate.Prepare((path, max) => served[path], Signing.Public, BuildInfo.Version, target, (text, percent) => { }), Is.Null);
        }

        [Test]
        public void GameFilesInstallOnceAndABadChunkLeavesThemAlone()
        {
            var root = Settings.Temp();
            // Release takes a version followed by path and content pairs, so this one carries two
            // files.
            var first = new Release("1", "BrareroClient.exe", "client one", "init.lua", "print('one')");
            // The first install writes both files, so changed is 2. Running the same release again
            // changes nothing.
            var result = first.For(root).Run();
            Assert.That(result.changed, Is.EqualTo(2));
            Assert.That(File.ReadAllText(Path.Combine(root, "init.lua")), Is.EqualTo("print('one')"));
            Assert.That(first.For(root).Run().changed, Is.EqualTo(0));

            var second = new Release("2", "BrareroClient.exe", "client two", "init.lua", "print('one')");
            // This picks the served object named by the first chunk hash of the first manifest
            // file. It then swaps in gzip of "client 2wo", which has the same ten-byte length as
            // "client two", so only the hash differs.
            var chunk = second.Served.Keys.Single(k => k.StartsWith("objects/") && second.Manifest.files[0].chunks[0].h == Path.GetFileNameWithoutExtension(k));
            second.Served[chunk] = Signing.Gzip(Encoding.UTF8.GetBytes("client 2wo"));
            // The mismatch raises the RETRY message, and the installed client still holds version
            // one's text.
            var error = Assert.Throws<IOException>(() => second.For(root).Run());
            Assert.That(error.Message, Is.EqualTo("A downloaded file failed verification. Select RETRY."));
            Assert.That(File.ReadAllText(Path.Combine(root, "BrareroClient.exe")), Is.EqualTo("client one"));
        }

        [Test]
        public void PlayOrdersRenderersAndLogsAFailedStart()
        {
            var profile = Settings.Temp();
            // graphics-engine.txt in the profile folder holds the renderer preference, and a
            // trailing newline is accepted. The preference "opengl" puts opengl first, then d3d12,
            // then llvmpipe.
            File.WriteAllText(Path.Combine(profile, "graphics-engine.txt"), "opengl\n");
            Assert.That(ClientRenderer.RendererOrder(ClientRenderer.ReadRendererPreference(profile), false), Is.EqualTo(new[] { "opengl", "d3d12", "llvmpipe" }));
            // "software" leaves llvmpipe alone. With no file at all, the order is d3d12, opengl,
            // llvmpipe.
            File.WriteAllText(Path.Combine(profile, "graphics-engine.txt"), "software");
            Assert.That(ClientRenderer.RendererOrder(ClientRenderer.ReadRendererPreference(profile), false), Is.EqualTo(new[] { "llvmpipe" }));
            File.Delete(Path.Combine(profile, "graphics-engine.txt"));
            Assert.That(ClientRenderer.RendererOrder(ClientRenderer.ReadRendererPreference(profile), false), Is.EqualTo(new[] { "d3d12", "opengl", "llvmpipe" }));
            // A true second argument gives only llvmpipe, even when the preference is "opengl".
            Assert.That(ClientRenderer.RendererOrder("opengl", true), Is.EqualTo(new[] { "llvmpipe" }));

            var empty = Settings.Temp();
            // The empty folder holds no client to start, so LaunchClient throws Win32Exception.
            // The startup log still records the folder, the software shortcut and the llvmpipe
            // attempt.
            Assert.Throws<Win32Exception>(() => ClientRenderer.LaunchClient(empty, true));
            var log = File.ReadAllText(ClientRenderer.StartupLogPath);
            Assert.That(log, Does.Contain("client folder " + empty));
            Assert.That(log, Does.Contain("Graphics preference: software shortcut"));
            Assert.That(log, Does.Contain("llvmpipe: "));
        }

        [Test]
        public void PreviewWritesBothTabsAndItsChecks()
        {
            var output = Path.Combine(Settings.Temp(), "shot.png");
            // With --preview and an output path, the window renders its shots and disposes itself.
            // The test waits on IsDisposed to know it has finished.
            var window = Show(new[] { "--preview", output }, Feeds.Sample);
            Until(() => window.IsDisposed);
            // Path.ChangeExtension turns shot.png into shot.events.png and shot.checks.json, which
            // sit beside the main shot.
            Assert.That(File.Exists(output) && File.Exists(Path.ChangeExtension(output, "events.png")), Is.True);
            var checks = Updater.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.ChangeExtension(output, "checks.json")));
            // The checks record three news items, the sample title and the 1120 by 750 size. They
            // also record the order of steps: home was shown, the calendar opened and paused the
            // animation, and home came back.
            Assert.That(checks["newsCount"], Is.EqualTo(3));
            Assert.That(checks["title"], Is.EqualTo("Winter update"));
            Assert.That(checks["width"], Is.EqualTo(1120));
            Assert.That(checks["height"], Is.EqualTo(750));
            Assert.That(checks["homeInitiallyVisible"], Is.True);
            Assert.That(checks["calendarOpened"], Is.True);
            Assert.That(checks["homeRestored"], Is.True);
            Assert.That(checks["animationPlayed"], Is.True);
            Assert.That(checks["calendarPausedAnimation"], Is.True);
        }

        [Test]
        public void ClosingIsRefusedWhileAnUpdateRuns()
        {
            // release blocks the update step inside the worker until Set is called. This keeps the
            // worker busy while the close is attempted.
            var release = new System.Threading.ManualResetEventSlim();
            var captions = new List<string>(); var current = Current();
            using (var closer = new Timer { Interval = 100 })
            using (var window = Show(new[] { "--lang=en" }, Feeds.Sample, report => { release.Wait(); return current(report); }))
            {
                // Every 100 ms the timer closes each open form other than the SkinWindow and
                // records its caption. Without it, the dialog raised by the refused close would
                // stay open.
                closer.Tick += (s, e) => { foreach (var box in Application.OpenForms.Cast<Form>().Where(f => !(f is SkinWindow)).ToList()) { captions.Add(box.Text); box.Close(); } };
                // The closer starts only once the worker is busy, so Close is attempted during an
                // update.
                Until(() => Get<BackgroundWorker>(window, "worker").IsBusy);
                closer.Start();
                // The close must be refused: the window stays undisposed and visible. Exactly one
                // dialog, captioned "Updating", was shown.
                window.Close();
                Assert.That(window.IsDisposed, Is.False);
                Assert.That(window.Visible, Is.True);
                Assert.That(captions, Is.EqualTo(new[] { "Updating" }));
                // Setting release lets the update step return, so the window reaches Ready before
                // using disposes it.
                release.Set();
                Until(() => Ready(window));
            }
        }
    }
}
