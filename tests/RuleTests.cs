// The rules, branches and error paths the jobs rest on, one group per part.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using NUnit.Framework;
using static Brarero.Tests.Window;

namespace Brarero.Tests
{
    /// <summary>
    /// These tests cover FeedClient.Parse, NewsUrl and Overlaps. Each Refusal helper parses a feed,
    /// given as an object to serialize or as raw text, and returns the message of the
    /// InvalidDataException that Parse throws.
    /// </summary>
    public class FeedRules
    {
        static string Refusal(LauncherFeed feed) { return Refusal(Updater.Json.Serialize(feed)); }

        static string Refusal(string text) { return Assert.Throws<InvalidDataException>(() => FeedClient.Parse(text)).Message; }

        [Test]
        public void ParseRefusesOversizedAndMalformedFeeds()
        {
            // Null text and text longer than 512 KiB (524289 characters here) both give the size
            // message.
            Assert.That(Refusal((string)null), Is.EqualTo("News feed too large."));
            Assert.That(Refusal(new string(' ', 512 * 1024 + 1)), Is.EqualTo("News feed too large."));
            // Only schema 1 is accepted, so a feed marked 2 is refused as invalid.
            var feed = Feeds.Sample(); feed.schema = 2;
            Assert.That(Refusal(feed), Is.EqualTo("Invalid news feed."));
            // Twenty-one news entries are refused, so more than twenty does not parse.
            feed = Feeds.Sample(); feed.news = Enumerable.Repeat(feed.news[1], 21).ToArray();
            Assert.That(Refusal(feed), Is.EqualTo("Invalid news feed."));
            // A missing events list invalidates the whole feed. A missing body in one post gives
            // the entry message instead.
            feed = Feeds.Sample(); feed.events = null;
            Assert.That(Refusal(feed), Is.EqualTo("Invalid news feed."));
            feed = Feeds.Sample(); feed.news[1].body = null;
            Assert.That(Refusal(feed), Is.EqualTo("Invalid news entry."));
            // An event whose end equals its start is refused, so end must come after start.
            feed = Feeds.Sample(); feed.events[2].end = feed.events[2].start;
            Assert.That(Refusal(feed), Is.EqualTo("Invalid calendar entry."));
        }

        [Test]
        public void ParseAllowsOneTranslationPerSupportedLanguage()
        {
            // fr is refused as a translation language, and so is an es translation whose title is
            // only a space.
            var feed = Feeds.Sample(); feed.news[0].translations["fr"] = new NewsTranslation { title = "Hiver", body = "" };
            Assert.That(Refusal(feed), Is.EqualTo("Invalid news translation."));
            feed.news[0].translations.Remove("fr"); feed.news[0].translations["es"] = new NewsTranslation { title = " ", body = "" };
            Assert.That(Refusal(feed), Is.EqualTo("Invalid news translation."));
            // The sample's own translation plus es and en makes three, and that feed parses.
            feed.news[0].translations["es"].title = "Invierno"; feed.news[0].translations["en"] = new NewsTranslation { title = "Winter", body = "" };
            Assert.That(FeedClient.Parse(Updater.Json.Serialize(feed)).news[0].translations.Count, Is.EqualTo(3));
            // Adding fr to the three existing translations fails on the count, "Too many", before
            // its language is checked.
            feed.news[0].translations["fr"] = new NewsTranslation { title = "Hiver", body = "" };
            Assert.That(Refusal(feed), Is.EqualTo("Too many news translations."));
        }

        [Test]
        public void BadBoostImagesAreDroppedAndTheEntryKept()
        {
            var feed = Feeds.Sample();
            // Base64 of text that is not a PNG, and text that is not base64 at all, each drop the
            // image to null. The creature keeps its name and the boss keeps its two frames.
            feed.boosted.creature.image = Convert.ToBase64String(Encoding.UTF8.GetBytes("this text is long enough but it is not a PNG"));
            feed.boosted.boss.image = "not base64!";
            var parsed = FeedClient.Parse(Updater.Json.Serialize(feed)).boosted;
            Assert.That(parsed.creature.name, Is.EqualTo("Moss Slime"));
            Assert.That(parsed.creature.image, Is.Null);
            Assert.That(parsed.boss.image, Is.Null);
            Assert.That(parsed.boss.frames.Length, Is.EqualTo(2));

            // A valid PNG 257 pixels wide is still dropped, so the size limit applies to real
            // images too.
            feed.boosted.creature.image = Feeds.Png(257, 16);
            Assert.That(FeedClient.Parse(Updater.Json.Serialize(feed)).boosted.creature.image, Is.Null);
        }

        [Test]
        public void BoostFramesAreAllOrNothing()
        {
            // One bad frame ("AAAA") drops every frame but keeps the still image. A single valid
            // frame is dropped as well, so frames are kept only as a valid set of two or more.
            var feed = Feeds.Sample(); var still = Feeds.Png(16, 16);
            feed.boosted.boss.image = still; feed.boosted.boss.frames = new[] { Feeds.Png(32, 32), "AAAA" };
            var boss = FeedClient.Parse(Updater.Json.Serialize(feed)).boosted.boss;
            Assert.That(boss.frames, Is.Null);
            Assert.That(boss.image, Is.EqualTo(still));
            feed.boosted.boss.frames = new[] { Feeds.Png(32, 32) };
            Assert.That(FeedClient.Parse(Updater.Json.Serialize(feed)).boosted.boss.frames, Is.Null);
        }

        [Test]
        public void UnusableBoostEntriesBecomeEmpty()
        {
            // A resetAt of 0, or a name that is only a space, makes that boost null. The rest of
            // the feed parses, with all three news items.
            var feed = Feeds.Sample(); feed.boosted.creature.resetAt = 0; feed.boosted.boss.name = " ";
            var parsed = FeedClient.Parse(Updater.Json.Serialize(feed));
            Assert.That(parsed.boosted.creature, Is.Null);
            Assert.That(parsed.boosted.boss, Is.Null);
            Assert.That(parsed.news.Length, Is.EqualTo(3));
        }

        [Test]
        public void NewsLinksStayOnTheProjectsHttpsSite()
        {
            // A link is kept only when it is https on the project's own host with no port and no
            // user part. http, a longer look-alike host, an explicit port, user info, a relative
            // path and null all become the changelog page.
            Assert.That(FeedClient.NewsUrl("https://brarero.example/news/12"), Is.EqualTo("https://brarero.example/news/12"));
            foreach (var url in new[] { "http://brarero.example/news/12", "https://brarero.example.evil/x", "https://brarero.example:8443/x", "https://user@brarero.example/x", "/news/12", null })
                Assert.That(FeedClient.NewsUrl(url), Is.EqualTo("https://brarero.example/changelog.php"), url);
        }

        [Test]
        public void EventsOverlapADayOnlyInsideItsServerMidnights()
        {
            // s is the Unix second of the server midnight that starts the day. The day covers s up
            // to but not including s+86400. An event ending exactly at s misses it, while one
            // ending at s+1 or starting at s+86399 overlaps.
            var day = new DateTime(2026, 12, 24); long s = Feeds.Midnight(day);
            Assert.That(FeedClient.Overlaps(Feeds.Event("Ends at midnight", s - 100, s), day), Is.False);
            Assert.That(FeedClient.Overlaps(Feeds.Event("Crosses midnight", s - 100, s + 1), day), Is.True);
            Assert.That(FeedClient.Overlaps(Feeds.Event("Last second", s + 86399, s + 90000), day), Is.True);
            Assert.That(FeedClient.Overlaps(Feeds.Event("Next day", s + 86400, s + 90000), day), Is.False);
        }
    }

    /// <summary>
    /// These tests cover Updater.Target path rules, ReadManifest checks, rollback of an interrupted
    /// install and the running-game guard.
    /// </summary>
    public class UpdaterRules
    {
        [Test]
        public void TargetKeepsUpdatesToTheClientsOwnFiles()
        {
            // Release("1") with no file pairs is enough to get an Updater bound to root for path
            // checks.
            var root = Settings.Temp(); var updater = new Release("1").For(root);
            // Relative paths are written with '/' and map under root using the host's separator.
            Assert.That(updater.Target("data/things/x.otb"), Is.EqualTo(Path.Combine(root, "data", "things", "x.otb")));
            Assert.That(updater.Target("opengl32.dll"), Is.EqualTo(Path.Combine(root, "opengl32.dll")));
            // config.ini, Data/x, a.DLL and the bare name data are each refused as protected
            // files.
            foreach (var rel in new[] { "config.ini", "Data/x", "a.DLL", "data" })
                Assert.That(Assert.Throws<IOException>(() => updater.Target(rel)).Message, Is.EqualTo("The update attempted to change a protected file."), rel);
            // Each of these is refused as unsafe: parent steps, a backslash, a trailing dot, an
            // empty segment, a leading slash, a drive prefix and the empty string.
            foreach (var rel in new[] { "../x.dll", "data/../../x", "data\\x", "data/x.", "data//x", "/init.lua", "C:init.lua", "" })
                Assert.That(Assert.Throws<IOException>(() => updater.Target(rel)).Message, Is.EqualTo("Unsafe update path."), rel);
        }

        /// <summary>
        /// The helper reads the given manifest bytes, or the release's own stable.json when none
        /// are passed, against a fresh temporary root. It returns the IOException message.
        /// </summary>
        static string Refusal(Release release, byte[] manifest = null)
        {
            return Assert.Throws<IOException>(() => release.For(Settings.Temp()).ReadManifest(manifest ?? release.Served["stable.json"])).Message;
        }

        [Test]
        public void ReadManifestTrustsOnlyACompleteSignedRelease()
        {
            var release = new Release("1", "BrareroClient.exe", "client", "init.lua", "print()");
            using (var other = new RSACryptoServiceProvider(2048))
                Assert.That(Refusal(release, Signing.Envelope(release.Manifest, other)), Is.EqualTo("The update signature could not be verified. No client files were changed."));
            var file = release.Manifest.files[0]; var hash = file.chunks[0].h;
            // Two chunks with the same hash in one file are refused as invalid, even though their
            // sizes add up to the stated 20.
            file.chunks = new[] { new Chunk { h = hash, n = 10, z = 10 }, new Chunk { h = hash, n = 10, z = 10 } }; file.size = 20;
            Assert.That(Refusal(release, Signing.Envelope(release.Manifest)), Is.EqualTo("Invalid update chunk."));
            // One 10-byte chunk against the size of 20 left from above gives a size mismatch.
            file.chunks = new[] { new Chunk { h = hash, n = 10, z = 10 } };
            Assert.That(Refusal(release, Signing.Envelope(release.Manifest)), Is.EqualTo("Update file size mismatch."));
            // data/a.txt and data/A.txt differ only in case, and together they make the manifest
            // invalid.
            Assert.That(Refusal(new Release("1", "BrareroClient.exe", "client", "init.lua", "print()", "data/a.txt", "a", "data/A.txt", "A")), Is.EqualTo("Invalid file in release manifest."));
            // A release holding only the client executable is refused as incomplete.
            Assert.That(Refusal(new Release("1", "BrareroClient.exe", "client")), Is.EqualTo("Incomplete release manifest."));
        }

        [Test]
        public void AnInterruptedInstallIsRolledBack()
        {
            var root = Settings.Temp();
            new Release("1", "BrareroClient.exe", "client one", "init.lua", "print('one')").For(root).Run();
            var updater = new Release("2", "data/new.txt", "new", "BrareroClient.exe", "client two", "init.lua", "print('one')").For(root);
            // AfterReplace is called with an index after files are replaced. Throwing when it gets
            // 1 interrupts the install partway through.
            updater.AfterReplace = i => { if (i == 1) throw new IOException("power cut"); };
            Assert.That(Assert.Throws<IOException>(() => updater.Run()).Message, Is.EqualTo("power cut"));
            // After the failure, version one's client text is back and data/new.txt is gone. The
            // transaction folder is removed and release.txt still reads 1.
            Assert.That(File.ReadAllText(Path.Combine(root, "BrareroClient.exe")), Is.EqualTo("client one"));
            Assert.That(File.Exists(Path.Combine(root, "data", "new.txt")), Is.False);
            Assert.That(Directory.Exists(Path.Combine(root, ".brarero-update", "transaction")), Is.False);
            Assert.That(File.ReadAllText(Path.Combine(root, ".brarero-update", "release.txt")), Is.EqualTo("1"));
        }

        [Test]
        public void ARunningClientHoldsTheUpdateBack()
        {
            // A process started from a file named BrareroClient in the root is treated by the
            // Updater as a running game. chmod makes the copied sleep binary executable, and the
            // 200 ms pause lets it start.
            var root = Settings.Temp(); var client = Path.Combine(root, "BrareroClient");
            File.Copy("/bin/sleep", client); Process.Start("chmod", "+x " + client).WaitForExit();
            var release = new Release("1", "BrareroClient.exe", "client", "init.lua", "print()");
            using (var game = Process.Start(client, "30"))
            {
                try
                {
                    System.Threading.Thread.Sleep(200);
                    // The Updater is built from root, a progress callback, the fetch function, the
                    // public key and null. While the process runs, Run throws GameRunningException
                    // and writes no files.
                    Assert.Throws<GameRunningException>(() => new Updater(root, (text, percent) => { }, release.Fetch, Signing.Public, null).Run());
                    Assert.That(File.Exists(Path.Combine(root, "init.lua")), Is.False);
                }
                finally { game.Kill(); game.WaitForExit(); }
            }
            // Once the process is killed and waited for, the same release installs both files.
            Assert.That(new Updater(root, (text, percent) => { }, release.Fetch, Signing.Public, null).Run().changed, Is.EqualTo(2));
        }
    }

    public class LauncherRules
    {
        static LauncherRelease Sample()
        {
            // The accepted form is a 64-character hash, a file path of objects/<hash>.exe, a
            // yyyyMMdd-HHmmss version and a four-part build.
            var sha = new string('a', 64);
            return new LauncherRelease { schema = 1, build = "3.1.0.0", version = "20261224-101500", sha256 = sha, file = "objects/" + sha + ".exe", size = 4096 };
        }

        static string Refusal(byte[] raw) { return Assert.Throws<InvalidDataException>(() => SelfUpdate.Read(raw, Signing.Public)).Message; }

        [Test]
        public void ReadTrustsOnlyASignedWellFormedRelease()
        {
            Assert.That(SelfUpdate.Read(Signing.Envelope(Sample()), Signing.Public).build, Is.EqualTo("3.1.0.0"));
            // Null and 32769 bytes both fail the size check, so the manifest limit is 32768 bytes.
            Assert.That(Refusal(null), Is.EqualTo("Invalid launcher manifest size."));
            Assert.That(Refusal(new byte[32769]), Is.EqualTo("Invalid launcher manifest size."));
            using (var other = new RSACryptoServiceProvider(2048))
                Assert.That(Refusal(Signing.Envelope(Sample(), other)), Is.EqualTo("Launcher signature verification failed."));
            // A version in another date format, a file not named by the hash, and a two-part build
            // are each refused as unsupported.
            var release = Sample(); release.version = "2026-12-24";
            Assert.That(Refusal(Signing.Envelope(release)), Is.EqualTo("Unsupported launcher release."));
            release = Sample(); release.file = "objects/other.exe";
            Assert.That(Refusal(Signing.Envelope(release)), Is.EqualTo("Unsupported launcher release."));
            release = Sample(); release.build = "2.9";
            Assert.That(Refusal(Signing.Envelope(release)), Is.EqualTo("Unsupported launcher release."));
        }

        [Test]
        public void ApplyRefusesForeignFoldersAndBadPlans()
        {
            // Apply refuses a folder outside SelfUpdate.Cache with exit code 1 and writes no
            // result.txt there.
            var outside = Settings.Temp();
            Assert.That(SelfUpdate.Apply(outside), Is.EqualTo(1));
            Assert.That(File.Exists(Path.Combine(outside, "result.txt")), Is.False);

            // Inside the cache, a stage holding only this plan.json fails. The failure text is
            // written to the stage's result.txt.
            var stage = Path.Combine(SelfUpdate.Cache, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(stage);
            File.WriteAllText(Path.Combine(stage, "plan.json"), Updater.Json.Serialize(new LauncherPlan { target = "SoltaLin.exe", oldHash = new string('a', 64), token = Guid.NewGuid().ToString("N") }));
            Assert.That(SelfUpdate.Apply(stage), Is.EqualTo(1));
            Assert.That(File.ReadAllText(Path.Combine(stage, "result.txt")), Is.EqualTo("FAILED Invalid launcher transaction."));
        }
    }

    public class WindowRules
    {
        [Test]
        public void FailuresOfferRetryAndARunningGameIsWaitedFor()
        {
            // Each call to the update step dequeues the next behaviour: null, a disk error, a
            // running game, then success with client version 2.
            var steps = new Queue<Func<object>>(new Func<object>[]
            {
                () => null, () => { throw new IOException("disk"); }, () => { throw new GameRunningException(); }, () => new UpdateResult { version = "2" }
            });
            using (var window = Show(new[] { "--lang=en" }, Feeds.Sample, report => steps.Dequeue()()))
            {
                var status = Get<Label>(window, "status"); var version = Get<Label>(window, "version"); var play = Get<SkinButton>(window, "play");
                // The disk error's message appears in the version label, and PLAY turns into an
                // enabled RETRY.
                Until(() => status.Text == "Update could not finish. Select RETRY.");
                Assert.That(version.Text, Is.EqualTo("disk"));
                Assert.That(play.Text == "RETRY" && play.Enabled, Is.True);
                play.PerformClick();
                // The retry meets the running game. The status waits, the version label shows that
                // exception's message and gameWaitTimer runs.
                Until(() => status.Text == "Waiting for the game to close...");
                Assert.That(version.Text, Is.EqualTo(new GameRunningException().Message));
                Assert.That(Get<Timer>(window, "gameWaitTimer").Enabled, Is.True);
                // No further click is made, yet the window reaches Ready, so the timer starts the
                // final step.
                Until(() => Ready(window));
                // On success the version label ends with "|  Client 2", including its two spaces.
                // The empty queue shows all four steps were used.
                Assert.That(version.Text, Does.EndWith("|  Client 2"));
                Assert.That(steps, Is.Empty);
            }
        }
    }

    public class RendererRules
    {
        [Test]
        public void OnlyAcceleratedOpenGlCounts()
        {
            // "4.5 Mesa" with a hardware renderer name counts as accelerated, while "1.1.0" does
            // not. An llvmpipe renderer or a blank name never counts.
            Assert.That(ClientRenderer.IsAcceleratedOpenGl("D3D12 (Intel UHD 620)", "4.5 Mesa"), Is.True);
            Assert.That(ClientRenderer.IsAcceleratedOpenGl("D3D12 (Intel UHD 620)", "1.1.0"), Is.False);
            Assert.That(ClientRenderer.IsAcceleratedOpenGl("llvmpipe (LLVM 15.0, 256 bits)", "4.5"), Is.False);
            Assert.That(ClientRenderer.IsAcceleratedOpenGl(" ", "4.5"), Is.False);
        }

        [Test]
        public void OnlyRealAdaptersCountAsHardware()
        {
            // Only the 0 first argument with a real adapter name counts. The Microsoft basic and
            // remote display adapters and an empty name do not.
            Assert.That(ClientRenderer.IsHardware(0, "Intel UHD 620"), Is.True);
            Assert.That(ClientRenderer.IsHardware(2, "Intel UHD 620"), Is.False);
            Assert.That(ClientRenderer.IsHardware(0, "Microsoft Basic Render Driver"), Is.False);
            Assert.That(ClientRenderer.IsHardware(0, "Microsoft Remote Display Adapter"), Is.False);
            Assert.That(ClientRenderer.IsHardware(0, ""), Is.False);
        }

        [Test]
        public void UnknownOrOversizedPreferencesMeanAuto()
        {
            var profile = Settings.Temp(); var file = Path.Combine(profile, "graphics-engine.txt");
            // A trailing CRLF is trimmed. The unknown "vulkan" falls back to auto, and so does
            // "opengl" padded to 33 characters, even though trimming would leave a valid name.
            File.WriteAllText(file, "d3d12\r\n");
            Assert.That(ClientRenderer.ReadRendererPreference(profile), Is.EqualTo("d3d12"));
            File.WriteAllText(file, "vulkan");
            Assert.That(ClientRenderer.ReadRendererPreference(profile), Is.EqualTo("auto"));
            File.WriteAllText(file, "opengl" + new string(' ', 27));
            Assert.That(ClientRenderer.ReadRendererPreference(profile), Is.EqualTo("auto"));
        }
    }

    public class LanguageRules
    {
        [Test]
        public void TranslationUsesTheTableThenThePrefixes()
        {
            // Whole strings are looked up in the table first. "Checking " and "Updating " are
            // translated as prefixes, keeping the rest of the text. Unknown text is returned
            // unchanged.
            Assert.That(Language.T("pt", "Checking launcher updates..."), Is.EqualTo("Verificando atualizações do launcher..."));
            Assert.That(Language.T("pt", "Checking init.lua"), Is.EqualTo("Verificando init.lua"));
            Assert.That(Language.T("pt", "Updating init.lua"), Is.EqualTo("Atualizando init.lua"));
            Assert.That(Language.T("es", "Updating init.lua"), Is.EqualTo("Actualizando init.lua"));
            Assert.That(Language.T("fr", "PLAY"), Is.EqualTo("JUGAR"));
            Assert.That(Language.T("en", "PLAY"), Is.EqualTo("PLAY"));
            Assert.That(Language.T("pt", "Unknown text"), Is.EqualTo("Unknown text"));
        }

        [Test]
        public void OnlySupportedCodesAreLoaded()
        {
            // Normalize turns "PT" and null into en. Load returns en for a missing file or fr, and
            // trims the whitespace around " es".
            Assert.That(Language.Normalize("PT"), Is.EqualTo("en"));
            Assert.That(Language.Normalize(null), Is.EqualTo("en"));
            var file = Path.Combine(Settings.Temp(), "language.txt");
            Assert.That(Language.Load(file), Is.EqualTo("en"));
            File.WriteAllText(file, " es\r\n");
            Assert.That(Language.Load(file), Is.EqualTo("es"));
            File.WriteAllText(file, "fr");
            Assert.That(Language.Load(file), Is.EqualTo("en"));
        }
    }
}
