/*
 * Updates the running launcher in two processes that share a folder under Cache. Prepare fetches a
 * signed release, checks it with Read, downloads and checks the new binary, and writes a plan into
 * a fresh stage folder. Handoff then copies the running executable into that folder as a helper
 * and starts it. The helper's Apply waits for the old process to exit, swaps the binary, and waits
 * for the new one to write a matching healthy token, restoring the old binary if it does not.
 * Pending, RecoverPending and CleanCompletedLegacyUpdates let a later launch finish or clean up a
 * transaction.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace Brarero
{
    public static class SelfUpdate
    {
        public const string Endpoint = "https://brarero.example/updates/launcher/";
        /// <summary>
        /// Root of all transaction folders; Stage accepts only direct children of this folder whose
        /// names are 32 lowercase hex characters.
        /// </summary>
        public static readonly string Cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoltaLin", "self-update");
        public static string Executable { get { return Process.GetCurrentProcess().MainModule.FileName; } }
        /// <summary>
        /// 32 MiB, the largest launcher binary a signed release may declare.
        /// </summary>
        const int MaxBinary = 33554432;
        /// <summary>
        /// Walks from the full path up through every parent and throws if any existing entry is a
        /// reparse point, so later reads, writes and deletes cannot be redirected elsewhere.
        /// </summary>
        internal static void NoLinks(string path)
        {
            for (string p = Path.GetFullPath(path); !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p))
                if ((File.Exists(p) || Directory.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("The launcher update path contains a link or junction.");
        }
        /// <summary>
        /// The signature is checked over the exact decoded payload bytes before any release field
        /// is trusted; the release JSON is parsed from those same bytes.
        /// </summary>
        public static LauncherRelease Read(byte[] raw, string publicKey)
        {
            // The 32768-byte cap matches the limit Prepare passes to fetch for the manifest.
            if (raw == null || raw.Length > 32768) throw new InvalidDataException("Invalid launcher manifest size.");
            Envelope e = Updater.Json.Deserialize<Envelope>(System.Text.Encoding.UTF8.GetString(raw));
            if (e == null || e.payload == null || e.signature == null) throw new InvalidDataException("Missing launcher signature.");
            byte[] body = Convert.FromBase64String(e.payload);
            // RSACryptoServiceProvider.VerifyData with a hash OID checks a PKCS#1 v1.5 signature
            // over the SHA-256 of body; PersistKeyInCsp false keeps the imported public key out of
            // the key store.
            using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(publicKey); if (!rsa.VerifyData(body, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(e.signature))) throw new InvalidDataException("Launcher signature verification failed."); }
            LauncherRelease m = Updater.Json.Deserialize<LauncherRelease>(System.Text.Encoding.UTF8.GetString(body)); Version build;
            // The file path must name the object by its own hash, so a signed sha256 "ab…" allows
            // only "objects/ab….exe"; build must parse with major 3 or higher and size must lie
            // between 1024 bytes and MaxBinary.
            if (m == null || m.schema != 1 || !Version.TryParse(m.build, out build) || build.Major < 3 || m.version == null || !System.Text.RegularExpressions.Regex.IsMatch(m.version, "^[0-9]{8}-[0-9]{6}$") || m.sha256 == null || !System.Text.RegularExpressions.Regex.IsMatch(m.sha256, "^[a-f0-9]{64}$") || m.file != "objects/" + m.sha256 + ".exe" || m.size < 1024 || m.size > MaxBinary) throw new InvalidDataException("Unsupported launcher release.");
            return m;
        }
        internal static bool Newer(LauncherRelease m, string current) { return new Version(m.build) > new Version(current); }
        /// <summary>
        /// Returns the body of Endpoint plus the relative path, read fully into memory and never
        /// longer than max bytes.
        /// </summary>
        internal static byte[] Download(string relative, int max)
        {
            // ServicePointManager is process-wide, so this also changes the protocol for every
            // later request in the process.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(Endpoint + relative);
            request.Timeout = 30000; request.ReadWriteTimeout = 30000; request.AllowAutoRedirect = false; request.UserAgent = "SoltaLin/3.0"; request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            using (var response = (System.Net.HttpWebResponse)request.GetResponse()) using (var source = response.GetResponseStream()) using (var mem = new MemoryStream())
            {
                // With redirects off, a redirect comes back as a non-OK status and is rejected
                // here. An unknown length reports -1 and passes, so the read loop enforces max.
                if (response.StatusCode != System.Net.HttpStatusCode.OK || response.ContentLength > max) throw new IOException("Invalid launcher update response.");
                // The limit is checked before each write. With max 32768, a single 64 KiB read
                // that would pass it throws instead of being truncated.
                byte[] b = new byte[64 * 1024]; int n; while ((n = source.Read(b, 0, b.Length)) > 0) { if (mem.Length + n > max) throw new IOException("Launcher update exceeds its size limit."); mem.Write(b, 0, n); }
                return mem.ToArray();
            }
        }
        /// <summary>
        /// Rejects the file unless its length, SHA-256 and version resource all match the signed
        /// release, so a candidate cannot pass on hash alone.
        /// </summary>
        internal static void VerifyBinary(string file, LauncherRelease m)
        {
            NoLinks(file); if (!File.Exists(file) || new FileInfo(file).Length != m.size || Updater.HashFile(file) != m.sha256) throw new InvalidDataException("Downloaded launcher failed its checksum.");
            var info = FileVersionInfo.GetVersionInfo(file);
            // A missing or malformed FileVersion makes the Version constructor throw, which also
            // rejects the file.
            if (info.ProductName != "SoltaLin" || new Version(info.FileVersion) != new Version(m.build)) throw new InvalidDataException("Launcher version does not match the signed release.");
        }
        /// <summary>
        /// Uses the built-in public key, the compiled build number as the current version, and the
        /// running executable as the file to replace.
        /// </summary>
        public static LauncherUpdate Prepare(Action<string, int> report) { return Prepare(Download, ReleaseKey.Xml, BuildInfo.Version, Executable, report); }
        /// <summary>
        /// Returns null when no newer build exists; otherwise returns a stage folder holding the
        /// signed manifest, a verified candidate and a plan, ready for Handoff.
        /// </summary>
        internal static LauncherUpdate Prepare(Func<string, int, byte[]> fetch, string key, string current, string target, Action<string, int> report)
        {
            report("Checking launcher updates...", 0); var raw = fetch("stable.json", 32 * 1024); var m = Read(raw, key); if (!Newer(m, current)) return null;
            NoLinks(Cache); NoLinks(target);
            // Space is checked on the target's drive. For a 10 MiB release this needs 30 MiB plus
            // 8 MiB; the 3L keeps the product in long arithmetic.
            Directory.CreateDirectory(Cache); if (new DriveInfo(Path.GetPathRoot(target)).AvailableFreeSpace < m.size * 3L + 8 * 1024 * 1024) throw new IOException("Free more disk space to update the launcher.");
            // A GUID in "N" format is 32 lowercase hex characters, which is the only folder name
            // Stage accepts later.
            string stage = Path.Combine(Cache, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(stage);
            report("Downloading the new launcher...", 20);
            // The raw signed manifest is kept so Apply can verify the signature again. The
            // download is capped at the signed size, so any larger body fails before it is hashed.
            File.WriteAllBytes(Path.Combine(stage, "release.json"), raw); File.WriteAllBytes(Path.Combine(stage, "candidate.exe"), fetch(m.file, m.size)); VerifyBinary(Path.Combine(stage, "candidate.exe"), m);
            // The parent's id and start time together identify this exact process, so Apply can
            // tell it apart from a later process reusing the id. The token ties the healthy file
            // and the temp file name to this transaction.
            using (var launcher = Process.GetCurrentProcess()) { Write(Path.Combine(stage, "plan.json"), Updater.Json.Serialize(new LauncherPlan { target = Path.GetFullPath(target), oldHash = Updater.HashFile(target), parent = launcher.Id, started = launcher.StartTime.ToUniversalTime().Ticks, token = Guid.NewGuid().ToString("N") })); }
            report("Launcher verified. Restarting automatically...", 100);
            return new LauncherUpdate { stage = stage, release = m };
        }
        /// <summary>
        /// Truncates any existing file, and Flush(true) forces the bytes to disk before returning,
        /// so a crash afterwards still leaves the marker, plan or result in place.
        /// </summary>
        static void Write(string path, string text) { using (var s = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read)) { var b = System.Text.Encoding.UTF8.GetBytes(text); s.Write(b, 0, b.Length); s.Flush(true); } }
        /// <summary>
        /// Returns the full path only for a direct, link-free child of Cache with a 32-hex name;
        /// otherwise it throws.
        /// </summary>
        static string Stage(string path) { string p = Path.GetFullPath(path); if (!p.StartsWith(Cache + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || Path.GetDirectoryName(p) != Cache || !System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(p), "^[a-f0-9]{32}$")) throw new IOException("Invalid launcher transaction folder."); NoLinks(p); return p; }
        /// <summary>
        /// Checks every plan field that Apply and recovery use before any of them is acted on.
        /// </summary>
        static LauncherPlan Plan(string stage) { var p = Updater.Json.Deserialize<LauncherPlan>(File.ReadAllText(Path.Combine(stage, "plan.json"))); if (p == null || p.target == null || !Path.IsPathRooted(p.target) || Path.GetExtension(p.target).ToLowerInvariant() != ".exe" || p.oldHash == null || !System.Text.RegularExpressions.Regex.IsMatch(p.oldHash, "^[a-f0-9]{64}$") || p.token == null || !System.Text.RegularExpressions.Regex.IsMatch(p.token, "^[a-f0-9]{32}$")) throw new IOException("Invalid launcher transaction."); NoLinks(p.target); return p; }
        /// <summary>
        /// Inner quotes are removed, so the argument cannot close the quoted value early.
        /// </summary>
        public static string Quote(string arg) { return "\"" + arg.Replace("\"", "") + "\""; }
        /// <summary>
        /// Must follow a non-null Prepare result. The helper runs from the stage folder as a copy
        /// of the installed launcher, which is what Apply checks it against.
        /// </summary>
        public static void Handoff(LauncherUpdate update) { string stage = Stage(update.stage), helper = Path.Combine(stage, "helper.exe"); File.Copy(Executable, helper, true); Process.Start(new ProcessStartInfo(helper, "--apply-launcher-update " + Quote(stage)) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = stage }); }
        /// <summary>
        /// Runs in the helper and returns 0 on success or 1 on failure. On failure it restores the
        /// old binary if it was already replaced, and restarts it.
        /// </summary>
        public static int Apply(string folder)
        {
            string stage = null; LauncherPlan p = null; Process child = null; bool replaced = false;
            try
            {
                stage = Stage(folder); p = Plan(stage);
                var release = Read(File.ReadAllBytes(Path.Combine(stage, "release.json")), ReleaseKey.Xml);
                // The helper must be stage\helper.exe and a byte-for-byte copy of the launcher
                // recorded in the plan.
                if (Path.GetFullPath(Executable) != Path.Combine(stage, "helper.exe") || Updater.HashFile(Executable) != p.oldHash) throw new IOException("Unexpected launcher update helper.");
                VerifyBinary(Path.Combine(stage, "candidate.exe"), release);
                // GetProcessById throws ArgumentException when no such process runs, which counts
                // as already exited. A differing start time means the id was reused, so there is
                // no wait.
                try { using (var parent = Process.GetProcessById(p.parent)) if (parent.StartTime.ToUniversalTime().Ticks == p.started && !parent.WaitForExit(60000)) throw new IOException("Close the previous launcher to complete its update."); }
                catch (ArgumentException) { }
                // Re-hashing after the wait catches any change to the installed file since Prepare
                // recorded oldHash.
                if (Updater.HashFile(p.target) != p.oldHash) throw new IOException("The installed launcher changed during its update.");
                string marker = Marker(p.target), previous = Path.Combine(stage, "previous.exe");
                // With overwrite false, an existing previous.exe makes the copy throw, so a second
                // Apply on the same folder cannot replace the saved original.
                File.Copy(p.target, previous, false); if (Updater.HashFile(previous) != p.oldHash) throw new IOException("The previous launcher could not be verified.");
                // The marker holds the stage path and is written before the swap, so a launch
                // after a crash can find this transaction through Pending.
                NoLinks(marker); Write(marker, stage);
                // replaced is set only after the swap succeeds, so the failure path restores only
                // a binary that was really changed.
                ReplaceFromStage(Path.Combine(stage, "candidate.exe"), p.target, release.sha256, p.token); replaced = true;
                child = Process.Start(new ProcessStartInfo(p.target, "--complete-launcher-update " + Quote(stage)) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(p.target) });
                bool healthy = false;
                // Polls for up to 120 × 250 ms, about 30 seconds, and stops early if the new
                // launcher exits. Only a healthy file holding this plan's token counts, as written
                // by Acknowledge; a read that meets the file still open for writing waits for the
                // next poll.
                for (int i = 0; i < 120; i++) { string file = Path.Combine(stage, "healthy"); try { if (File.Exists(file) && File.ReadAllText(file) == p.token) { healthy = true; break; } } catch (IOException) { } if (child.HasExited) break; System.Threading.Thread.Sleep(250); }
                if (!healthy) throw new IOException("The updated launcher could not start. The previous version has been restored.");
                Write(Path.Combine(stage, "result.txt"), "SUCCESS " + release.build);
                TryDelete(marker); TryDelete(previous); TryDelete(Path.Combine(stage, "candidate.exe"));
                return 0;
            }
            catch (Exception x)
            {
                // Recording the failure is best effort; an error while writing it is ignored so
                // rollback still runs.
                if (stage != null) { try { Write(Path.Combine(stage, "result.txt"), "FAILED " + x.Message); } catch { } }
                if (p != null)
                {
                    try
                    {
                        // The new launcher is stopped first so that its file can be replaced by
                        // previous.exe.
                        if (replaced)
                        {
                            if (child != null && !child.HasExited) { child.Kill(); child.WaitForExit(5000); }
                            Restore(p, stage);
                        }
                        // The old launcher is restarted only if the target now hashes to the
                        // recorded original, whether untouched or restored.
                        if (Updater.HashFile(p.target) == p.oldHash) Process.Start(new ProcessStartInfo(p.target, "--launcher-rollback " + Quote(stage)) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(p.target) });
                    } catch { }
                }
                return 1;
            }
            finally { if (child != null) child.Dispose(); }
        }
        /// <summary>
        /// Retries only IOException, up to 20 times with 250 ms gaps (about 5 seconds), and then
        /// rethrows the last one; any other exception propagates at once.
        /// </summary>
        internal static void Retry(Action action) { Exception last = null; for (int i = 0; i < 20; i++) { try { action(); return; } catch (IOException e) { last = e; System.Threading.Thread.Sleep(250); } } throw last; }
        /// <summary>
        /// Builds the marker name from the SHA-256 of the upper-cased full path, so spellings that
        /// differ only in case share one marker.
        /// </summary>
        static string Marker(string target) { using (var sha = SHA256.Create()) { byte[] key = System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(target).ToUpperInvariant()); return Path.Combine(Cache, BitConverter.ToString(sha.ComputeHash(key)).Replace("-", "") + ".pending"); } }
        /// <summary>
        /// Link paths are skipped because NoLinks throws IOException, which is swallowed here along
        /// with access errors.
        /// </summary>
        static void TryDelete(string path) { try { NoLinks(path); File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        /// <summary>
        /// Moves a verified copy over target. File.Replace needs both files on one volume, so a
        /// source on another root is first copied next to target under a token-named temp file.
        /// </summary>
        static void ReplaceFromStage(string source, string target, string hash, string token)
        {
            // Comparing path roots stands in for comparing volumes.
            bool crossDevice = !string.Equals(Path.GetPathRoot(source), Path.GetPathRoot(target), StringComparison.OrdinalIgnoreCase);
            string incoming = crossDevice ? Path.Combine(Path.GetDirectoryName(target), "." + token + ".tmp")
                : source;
            try
            {
                NoLinks(incoming);
                if (crossDevice) File.Copy(source, incoming, false);
                if (Updater.HashFile(incoming) != hash) throw new IOException("Launcher replacement verification failed.");
                // When source and target share a root, File.Replace moves source itself, so
                // candidate.exe or previous.exe is consumed. Retry covers a target that is briefly
                // locked as the old process exits.
                Retry(delegate { File.Replace(incoming, target, null); });
            }
            finally { if (crossDevice) TryDelete(incoming); }
        }
        /// <summary>
        /// Puts previous.exe back only if it still hashes to oldHash, then drops the pending
        /// marker.
        /// </summary>
        internal static void Restore(LauncherPlan p, string stage) { ReplaceFromStage(Path.Combine(stage, "previous.exe"), p.target, p.oldHash, p.token); TryDelete(Marker(p.target)); }
        /// <summary>
        /// Deletes the backup beside the target only if it hashes to the original binary recorded
        /// in the plan.
        /// </summary>
        static void CleanLegacyBackup(string stage, LauncherPlan p) { string backup = p.target + ".brarero-backup"; NoLinks(backup); if (File.Exists(backup) && Updater.HashFile(backup) == p.oldHash) TryDelete(backup); }
        /// <summary>
        /// Runs as the new launcher and writes the plan's token to the healthy file, but only when
        /// this executable is the plan's target and matches the signed release.
        /// </summary>
        public static void Acknowledge(string folder)
        {
            string stage = Stage(folder); var p = Plan(stage);
            var m = Read(File.ReadAllBytes(Path.Combine(stage, "release.json")), ReleaseKey.Xml);
            if (!string.Equals(Path.GetFullPath(Executable), p.target, StringComparison.OrdinalIgnoreCase)) throw new IOException("Launcher recovery target mismatch."); VerifyBinary(Executable, m);
            Write(Path.Combine(stage, "healthy"), p.token);
        }
        public static string Pending()
        {
            // Looks first for the hashed marker in Cache, then for the transaction file beside the
            // executable.
            string marker = Marker(Executable); if (!File.Exists(marker)) marker = Executable + ".brarero-transaction"; if (!File.Exists(marker)) return null; NoLinks(marker);
            string stage = Stage(File.ReadAllText(marker).Trim()); var p = Plan(stage);
            if (!string.Equals(p.target, Executable, StringComparison.OrdinalIgnoreCase)) throw new IOException("Invalid launcher recovery target."); return stage;
        }
        /// <summary>
        /// If the executable no longer hashes to the original, the new binary is in place, so it is
        /// acknowledged before both markers are deleted.
        /// </summary>
        public static void RecoverPending() { string stage = Pending(); if (stage != null) { var p = Plan(stage); if (Updater.HashFile(Executable) != p.oldHash) Acknowledge(stage); TryDelete(Marker(Executable)); TryDelete(Executable + ".brarero-transaction"); } CleanCompletedLegacyUpdates(); }
        /// <summary>
        /// Runs only when a backup sits beside the executable, and does its work on a thread-pool
        /// thread so startup is not blocked.
        /// </summary>
        public static void CleanCompletedLegacyUpdates()
        {
            if (!File.Exists(Executable + ".brarero-backup") || !Directory.Exists(Cache)) return;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // Waits up to 120 × 250 ms for the transaction file to disappear and gives up
                    // if it remains.
                    for (int wait = 0; wait < 120 && File.Exists(Executable + ".brarero-transaction"); wait++) System.Threading.Thread.Sleep(250);
                    if (File.Exists(Executable + ".brarero-transaction")) return;
                    foreach (var dir in Directory.GetDirectories(Cache))
                    {
                        // Only folders whose result starts with "SUCCESS " and whose plan targets
                        // this executable can lead to a backup being removed; errors in one folder
                        // skip just that folder.
                        try { if (!File.Exists(Path.Combine(dir, "result.txt")) || !File.ReadAllText(Path.Combine(dir, "result.txt")).StartsWith("SUCCESS ")) continue; var p = Plan(Stage(dir)); if (string.Equals(p.target, Executable, StringComparison.OrdinalIgnoreCase)) CleanLegacyBackup(dir, p); }
                        catch (IOException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { }
                    }
                }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            });
        }
    }
    /// <summary>
    /// The key the public Prepare passes in, which Apply and Acknowledge also use to recheck the
    /// stored manifest.
    /// </summary>
    static class ReleaseKey { internal const string Xml = "<RSAKeyValue><Modulus>kcBvLv6kfYJO7Si7gTREl5MPjAJsh95pbTazsGWFCX+Ab9Q7DEGJDN/nVV9S0oZQctSopasLi3BMWKmo0tS1FZd6SnXGWqXh/YzTQGWd5RlGC4GmSvY911UFG3yWYH1SNATSNa1o9HoZsUudq0fbu4ct6AS8t588VGjEVJEaWXY1GO83NsQmkIS8P71Z6/Apy9ZNJt8HB1x21i8R2bSoA8cB/9+ju4E4iPmwzoN3KzzRc0vDYvQo7u/lslb/QY6fQRe7UJDLvu0zAiGmMqjUX/r5JFgplWqDDpFzq14t0V/f4Fe9hcMcx2quDJW6X0SIar+yGJ1rLx6HwmJfirG7ott2JNcCQexUEL7bezAcPPdU0uLlYbJjsokOBRzlrh3fiA8mwLURewbzkL32utMIWNc4EVCbas9s1n8qSpweK5racH45GR1FvHb+f5Vql+1mgcAwk4zsSWs1LMFeAJee/i5KrdvlFaz04FPzFKRl3s34QRmVOfLg6P6L4u6A08gH</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>"; }
    /// <summary>
    /// Version is the build the running launcher reports as current to Newer.
    /// </summary>
    static class BuildInfo { internal const string Version = "3.0.9844.22984"; internal const string Release = "20261214-124608"; internal const string DisplayVersion = Version + " (" + Release + ")"; }
}
