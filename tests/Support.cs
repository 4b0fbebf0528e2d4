// Shared test helpers: a private settings folder, a test-made RSA key, signed releases and feeds,
// and access to the launcher window's private fields.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;

[assembly: Apartment(ApartmentState.STA)]

namespace Brarero.Tests
{
    [SetUpFixture]
    public class Settings
    {
        /// <summary>
        /// Folder is the redirected settings folder and Client is the client folder saved in it;
        /// both are set once by Isolate and only read afterwards.
        /// </summary>
        internal static string Folder, Client;

        /// <summary>Points LocalApplicationData at a fresh folder and saves a client folder there,
        /// so the window never asks for one.</summary>
        [OneTimeSetUp]
        public void Isolate()
        {
            var data = Temp();
            // Setting XDG_DATA_HOME redirects LocalApplicationData only where .NET resolves that
            // folder from the variable; the assertion below fails at once elsewhere, so no test
            // writes into the real settings folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoltaLin");
            Assert.That(Folder, Does.StartWith(data));
            Client = Temp();
            Directory.CreateDirectory(Folder);
            // The write comes after CreateDirectory because WriteAllText does not create missing
            // directories.
            File.WriteAllText(Path.Combine(Folder, "folder.txt"), Client);
        }

        /// <summary>
        /// The "N" GUID format gives 32 hex digits with no dashes, so each call returns a new empty
        /// folder under the system temp path; nothing here deletes these folders.
        /// </summary>
        internal static string Temp()
        {
            var path = Path.Combine(Path.GetTempPath(), "soltalin-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }

    static class Signing
    {
        /// <summary>
        /// One 2048-bit key signs everything for the whole run; Public exports only the public
        /// parameters (ToXmlString(false)), which is what the updater is given.
        /// </summary>
        internal static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
        internal static string Public { get { return Key.ToXmlString(false); } }

        /// <summary>
        /// Serializes the payload to JSON, signs those exact UTF-8 bytes with SHA-256, then wraps
        /// body and signature as base64 in a second JSON object. Passing another key gives an
        /// envelope whose signature does not match Public.
        /// </summary>
        internal static byte[] Envelope(object payload, RSACryptoServiceProvider key = null)
        {
            var body = Encoding.UTF8.GetBytes(Updater.Json.Serialize(payload));
            var signature = (key ?? Key).SignData(body, "SHA256");
            return Encoding.UTF8.GetBytes(Updater.Json.Serialize(new Envelope { payload = Convert.ToBase64String(body), signature = Convert.ToBase64String(signature) }));
        }

        internal static byte[] Gzip(byte[] raw)
        {
            using (var output = new MemoryStream())
            {
                // The gzip stream is disposed before ToArray so its final block and trailer are
                // flushed into output; reading earlier would return a truncated stream.
                using (var gzip = new GZipStream(output, CompressionMode.Compress)) gzip.Write(raw, 0, raw.Length);
                return output.ToArray();
            }
        }
    }

    /// <summary>A signed client release served from memory, one chunk per file.</summary>
    sealed class Release
    {
        internal readonly Dictionary<string, byte[]> Served = new Dictionary<string, byte[]>();
        internal readonly Manifest Manifest;

        /// <summary>
        /// Arguments alternate path and text, so ("a.txt", "hi") makes one file; an odd count
        /// throws IndexOutOfRangeException at i + 1.
        /// </summary>
        internal Release(string version, params string[] pathsAndTexts)
        {
            var files = new List<Entry>();
            for (int i = 0; i < pathsAndTexts.Length; i += 2)
            {
                var raw = Encoding.UTF8.GetBytes(pathsAndTexts[i + 1]); var packed = Signing.Gzip(raw); var hash = Updater.Hash(raw);
                // Objects are filed under the first two characters of the hash, so a hash starting
                // "ab" is served at "objects/ab/<hash>.gz".
                Served["objects/" + hash.Substring(0, 2) + "/" + hash + ".gz"] = packed;
                // Each file is a single chunk whose hash is the whole-file hash, with n the raw
                // length and z the compressed length.
                files.Add(new Entry { path = pathsAndTexts[i], sha256 = hash, size = raw.Length, chunks = new[] { new Chunk { h = hash, n = raw.Length, z = packed.Length } } });
            }
            Manifest = new Manifest { schema = 1, version = version, entry = "BrareroClient.exe", files = files.ToArray() };
            // The manifest is signed only after every file is added, so stable.json lists all of
            // them.
            Served["stable.json"] = Signing.Envelope(Manifest);
        }

        /// <summary>
        /// The size limit is ignored, and an unknown path throws KeyNotFoundException.
        /// </summary>
        internal byte[] Fetch(string relative, int max) { return Served[relative]; }

        internal Updater For(string root) { return new Updater(root, (text, percent) => { }, Fetch, Signing.Public, () => { }); }
    }

    static class Feeds
    {
        /// <summary>
        /// Subtracts the epoch and truncates to whole seconds; the DateTime Kind is not checked, so
        /// callers must pass UTC.
        /// </summary>
        internal static long Unix(DateTime utc) { return (long)(utc - new DateTime(1970, 1, 1)).TotalSeconds; }

        /// <summary>Unix second of the server-time midnight that starts this server date.</summary>
        internal static long Midnight(DateTime day) { return Unix(day.Date.AddHours(3)); }

        internal static string Png(int width, int height)
        {
            using (var bitmap = new Bitmap(width, height)) using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        internal static CalendarEvent Event(string name, long start, long end)
        {
            return new CalendarEvent { id = name, name = name, description = name + " details", start = start, end = end, startText = "10:00", endText = "12:00" };
        }

        /// <summary>Three news items (the first translated to Portuguese), three events today and
        /// a boosted creature and boss that reset tomorrow.</summary>
        internal static LauncherFeed Sample()
        {
            // Event times are offsets from today's server midnight, while both boosts reset
            // exactly one day after the current UTC time.
            long today = Midnight(FeedClient.ServerNow()), reset = Unix(DateTime.UtcNow) + 86400;
            return new LauncherFeed
            {
                schema = 1, online = 142,
                news = new[]
                {
                    new NewsPost { title = "Winter update", date = "2026-12-01", body = "Snow everywhere.", translations = new Dictionary<string, NewsTranslation> { { "pt", new NewsTranslation { title = "Atualização de inverno", body = "Neve." } } } },
                    new NewsPost { title = "Second post", date = "2026-12-02", body = "Two." },
                    new NewsPost { title = "Third post", date = "2026-12-03", body = "Three." }
                },
                events = new[] { Event("Raid", today + 3600, today + 7200), Event("Hunt", today + 7200, today + 9000), Event("Quiz", today + 10000, today + 20000) },
                boosted = new DailyBoosts
                {
                    creature = new BoostedEntry { id = 1, name = "Moss Slime", image = Png(32, 32), resetAt = reset },
                    boss = new BoostedEntry { id = 2, name = "Ember Lord", frames = new[] { Png(32, 32), Png(32, 32) }, resetAt = reset }
                }
            };
        }
    }

    static class Window
    {
        /// <summary>An update step that reports the launcher as current, then the game files as
        /// verified.</summary>
        internal static Func<Action<string, int>, object> Current()
        {
            // The counter is captured per returned delegate, so each window gets its own sequence:
            // null on the first call, then an UpdateResult on every later call.
            int calls = 0;
            return report => calls++ == 0 ? null : new UpdateResult { version = "20261214" };
        }

        internal static SkinWindow Show(string[] args, Func<LauncherFeed> feed, Func<Action<string, int>, object> run = null)
        {
            var window = new SkinWindow(args, feed, run ?? Current());
            window.Show();
            // Pumping messages once lets the window handle the events queued by Show before the
            // test inspects it.
            Application.DoEvents();
            return window;
        }

        /// <summary>
        /// Polls every 10 ms while pumping messages; Assert.Fail throws, so the loop ends by
        /// exception after the timeout.
        /// </summary>
        internal static void Until(Func<bool> condition, int milliseconds = 20000)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.ElapsedMilliseconds > milliseconds) Assert.Fail("Timed out waiting for the window.");
                Application.DoEvents(); Thread.Sleep(10);
            }
        }

        internal static bool Ready(SkinWindow window) { return Get<bool>(window, "ready"); }

        internal static T Get<T>(object target, string name)
        {
            // Looks up a private instance field on the runtime type only; an unknown name makes
            // GetValue run on null and throw, and a wrong T throws InvalidCastException.
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        internal static IEnumerable<Control> All(Control parent)
        {
            // Yields controls depth-first, each control before its children.
            foreach (Control child in parent.Controls) { yield return child; foreach (var nested in All(child)) yield return nested; }
        }

        /// <summary>The visible button with this text.</summary>
        internal static SkinButton Button(Control window, string text)
        {
            // Only the direct parent's visibility is checked, and First throws
            // InvalidOperationException when no button matches.
            return All(window).OfType<SkinButton>().First(b => b.Text == text && b.Visible && b.Parent.Visible);
        }
    }
}
