/*
 * Updates a client folder from a signed release list. Run takes an exclusive lock file, checks
 * that the game is closed, and clears any leftover transaction. It then verifies the list's RSA
 * signature and hashes each local file to find the changed ones. Each changed file is rebuilt
 * under a staging folder, either from matching local bytes or from downloaded, checksum-verified
 * gzip chunks. The new files are installed only after a durably written journal exists, so that
 * Recover can roll back an interrupted install. Progress runs 0–40 for checking, 40–85 for staging
 * and 85–99 for installing, and lastPercent keeps it from going backwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Brarero
{
    public sealed class Updater
    {
        public const string Endpoint = "https://updates.example/updates/client/";
        /// <summary>
        /// One 1 MiB read buffer size, so Run can reuse a single buffer for every file it hashes.
        /// </summary>
        private const int HashBufferSize = 1024 * 1024;
        /// <summary>
        /// EnsureGameClosed also treats executables inside this subfolder of Root as the running
        /// game.
        /// </summary>
        internal const string NativeRuntimeName = ".brarero-opengl";
        /// <summary>
        /// The 32 MiB JSON limit matches the byte cap ReadManifest enforces and the size Run passes
        /// to fetch.
        /// </summary>
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024, RecursionLimit = 100 };
        /// <summary>
        /// Exactly 64 lowercase hex characters, the format Hash and HashFile produce. Uppercase
        /// digests are rejected.
        /// </summary>
        private static readonly Regex Hex = new Regex("^[a-f0-9]{64}$");
        /// <summary>
        /// Full path with no trailing separator. Target relies on this when it checks the
        /// Root-plus-separator prefix.
        /// </summary>
        public readonly string Root;
        /// <summary>
        /// work holds the lock, chunk cache and release.txt. tx holds new/, old/, the journal and
        /// the committed marker.
        /// </summary>
        private readonly string work, tx;
        private readonly Action<string, int> progress;
        private readonly Func<string, int, byte[]> fetch;
        private readonly Action checkGame;
        private readonly string key;
        /// <summary>
        /// True only when the source is the static Download method, so GetChunk can call the
        /// overload that reports per-byte progress.
        /// </summary>
        private readonly bool liveDownload;
        private int lastPercent;
        /// <summary>
        /// Compressed chunk bytes fetched by this instance. The count is added before verification,
        /// so failed attempts are included.
        /// </summary>
        public long Downloaded;
        /// <summary>
        /// Called with the file index right after each file is installed, before the committed
        /// marker exists.
        /// </summary>
        internal Action<int> AfterReplace;

        /// <summary>
        /// Uses the live HTTPS download, the embedded public key, and the default running-game
        /// check.
        /// </summary>
        public Updater(string root, Action<string, int> report) : this(root, report, Download, @"<RSAKeyValue><Modulus>kcBvLv6kfYJO7Si7gTREl5MPjAJsh95pbTazsGWFCX+Ab9Q7DEGJDN/nVV9S0oZQctSopasLi3BMWKmo0tS1FZd6SnXGWqXh/YzTQGWd5RlGC4GmSvY911UFG3yWYH1SNATSNa1o9HoZsUudq0fbu4ct6AS8t588VGjEVJEaWXY1GO83NsQmkIS8P71Z6/Apy9ZNJt8HB1x21i8R2bSoA8cB/9+ju4E4iPmwzoN3KzzRc0vDYvQo7u/lslb/QY6fQRe7UJDLvu0zAiGmMqjUX/r5JFgplWqDDpFzq14t0V/f4Fe9hcMcx2quDJW6X0SIar+yGJ1rLx6HwmJfirG7ott2JNcCQexUEL7bezAcPPdU0uLlYbJjsokOBRzlrh3fiA8mwLURewbzkL32utMIWNc4EVCbas9s1n8qSpweK5racH45GR1FvHb+f5Vql+1mgcAwk4zsSWs1LMFeAJee/i5KrdvlFaz04FPzFKRl3s34QRmVOfLg6P6L4u6A08gH</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>", null) { }

        /// <summary>
        /// Lets a caller supply its own byte source, verification key and game check. A null check
        /// falls back to EnsureGameClosed.
        /// </summary>
        internal Updater(string root, Action<string, int> report, Func<string, int, byte[]> source, string publicKey, Action check)
        {
            Root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            work = Path.Combine(Root, ".brarero-update"); tx = Path.Combine(work, "transaction");
            progress = report; fetch = source; key = publicKey; checkGame = check ?? EnsureGameClosed;
            // Delegates to the same static method compare equal, so only the real Download makes
            // this true.
            liveDownload = source == (Func<string, int, byte[]>)Download;
        }
        internal static byte[] Download(string relative, int max) { return Download(relative, max, null); }
        /// <summary>
        /// Buffers the whole body in memory. It fails on a non-200 status, a declared length over
        /// max, or more than max bytes actually received. An unknown length (-1) passes the first
        /// check and is caught by the loop.
        /// </summary>
        internal static byte[] Download(string relative, int max, Action<long> received)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var request = (HttpWebRequest)WebRequest.Create(Endpoint + relative);
            // Redirects are not followed, so a redirect status fails the OK check below.
            request.UserAgent = "SoltaLin/1.0"; request.Timeout = 30000; request.ReadWriteTimeout = 30000; request.AllowAutoRedirect = false;
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > max) throw new IOException("The update server returned an invalid response.");
                using (var input = response.GetResponseStream()) using (var output = new MemoryStream())
                {
                    var buffer = new byte[64 * 1024]; int count;
                    while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // GetChunk passes max = z + 1. For z = 1000, a 1001-byte body passes here
                        // and is then rejected by Inflate's exact-size check.
                        if (output.Length + count > max) throw new IOException("Update download is too large.");
                        output.Write(buffer, 0, count);
                        // Receives the cumulative byte count, not the size of this read.
                        if (received != null) received(output.Length);
                    }
                    return output.ToArray();
                }
            }
        }
        /// <summary>
        /// Prefers the CryptoServiceProvider implementation and falls back to SHA256.Create when
        /// constructing it throws.
        /// </summary>
        private static SHA256 CreateSha256()
        {
            try { return new SHA256CryptoServiceProvider(); }
            catch (CryptographicException) { return SHA256.Create(); }
        }
        public static string Hash(byte[] bytes)
        {
            using (var sha = CreateSha256()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
        public static string HashFile(string path) { return HashFile(path, null, new byte[HashBufferSize]); }
        /// <summary>
        /// Streams the file through the hash. checkedBytes gets the running total after each block.
        /// </summary>
        private static string HashFile(string path, Action<long> checkedBytes, byte[] buffer)
        {
            using (var sha = CreateSha256()) using (var input = File.OpenRead(path))
            {
                int count; long total = 0;
                while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    sha.TransformBlock(buffer, 0, count, null, 0);
                    total += count;
                    if (checkedBytes != null) checkedBytes(total);
                }
                // An empty final block completes the digest so sha.Hash can be read.
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            }
        }
        /// <summary>
        /// Clamps to 0–100 and never lowers the shown value. If 42 was shown and 40 arrives, 42 is
        /// reported again.
        /// </summary>
        private void Report(string text, int value) { lastPercent = Math.Max(lastPercent, Math.Max(0, Math.Min(100, value))); progress(text, lastPercent); }
        /// <summary>
        /// Walks from the path up through every ancestor to the drive root and throws on any
        /// reparse point. Entries that do not exist yet are skipped, so paths about to be created
        /// still pass.
        /// </summary>
        internal static void NoLinks(string path)
        {
            var full = Path.GetFullPath(path);
            for (string item = full; !string.IsNullOrEmpty(item); item = Path.GetDirectoryName(item))
            {
                FileAttributes attr;
                try { attr = File.GetAttributes(item); }
                catch (FileNotFoundException) { continue; }
                catch (DirectoryNotFoundException) { continue; }
                if ((attr & FileAttributes.ReparsePoint) != 0) throw new IOException("Choose a client folder without symbolic links or junctions.");
            }
        }
        /// <summary>
        /// Maps a manifest path to an absolute file under Root. Paths must be forward-slash
        /// relative, at most 220 characters, and free of empty, ".", "..", trailing-dot or
        /// trailing-space segments and invalid characters.
        /// </summary>
        public string Target(string rel)
        {
            if (string.IsNullOrEmpty(rel) || rel.Contains("\\") || rel.Contains(":") || rel.StartsWith("/") || rel.Length > 220 || rel.Split(new char[]{'/'}).Any(p => p == "" || p == "." || p == ".." || p.EndsWith(".") || p.EndsWith(" ") || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)) throw new IOException("Unsafe update path.");
            var first = rel.Split(new char[]{'/'})[0];
            // Nested paths are allowed only under these case-sensitive top folders. "data/x"
            // passes, while "Data/x" and a bare "data" do not.
            bool allowed = new[]{"data","layouts","mods","modules"}.Contains(first) && rel.Contains("/");
            // Top-level files must be one of these names or end in ".dll". The comparison is
            // ordinal, so "a.DLL" is refused.
            if (!rel.Contains("/")) allowed = new[]{"BrareroClient.exe","init.lua","LICENSE","BrareroOT.ico","Iniciar-Brarero-Compatibilidade.cmd"}.Contains(rel) || rel.EndsWith(".dll", StringComparison.Ordinal);
            if (!allowed) throw new IOException("The update attempted to change a protected file.");
            var full = Path.GetFullPath(Path.Combine(Root, rel.Replace('/', Path.DirectorySeparatorChar)));
            // A last containment check on the resolved path, compared case-insensitively against
            // Root plus a separator.
            if (!full.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Unsafe update path.");
            NoLinks(full); return full;
        }
        /// <summary>
        /// Parses an envelope of base64 payload and signature, and verifies the signature over the
        /// raw payload bytes with the configured public key. Only then is the payload deserialized
        /// and every field range-checked.
        /// </summary>
        public Manifest ReadManifest(byte[] bytes)
        {
            if (bytes.Length > 32 * 1024 * 1024) throw new IOException("Invalid release manifest size.");
            var envelope = Json.Deserialize<Envelope>(Encoding.UTF8.GetString(bytes));
            var payload = Convert.FromBase64String(envelope.payload);
            var signature = Convert.FromBase64String(envelope.signature);
            // PersistKeyInCsp = false keeps the imported public key out of the machine key store.
            using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(key); if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new IOException("The update signature could not be verified. No client files were changed."); }
            var manifest = Json.Deserialize<Manifest>(Encoding.UTF8.GetString(payload));
            if (manifest.schema != 1 || manifest.entry != "BrareroClient.exe" || manifest.files == null || manifest.files.Length == 0 || manifest.files.Length > 15000) throw new IOException("Unsupported release manifest.");
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
            foreach (var file in manifest.files)
            {
                // Target is called for its validation only. Duplicate paths are detected
                // case-insensitively, matching Windows file names.
                Target(file.path); if (!seen.Add(file.path) || file.size < 0 || file.size > 4294967296L || file.sha256 == null || !Hex.IsMatch(file.sha256) || file.chunks == null || file.chunks.Length > 2048) throw new IOException("Invalid file in release manifest.");
                long sum = 0;
                for (int i = 0; i < file.chunks.Length; i++)
                {
                    var chunk = file.chunks[i];
                    // Every chunk but the last must be exactly 4 MiB. A 10 MiB file therefore
                    // needs chunks of 4, 4 and 2 MiB, and a zero-byte file has no chunks.
                    if (chunk.h == null || !Hex.IsMatch(chunk.h) || chunk.n < 1 || chunk.n > 4194304 || chunk.z < 1 || chunk.z > 5242880 || (i < file.chunks.Length - 1 && chunk.n != 4194304)) throw new IOException("Invalid update chunk.");
                    sum += chunk.n;
                }
                if (sum != file.size) throw new IOException("Update file size mismatch.");
                total += file.size;
            }
            // All files together are capped at 8 GiB, and the release must include both the entry
            // executable and init.lua.
            if (total > 8589934592L || !seen.Contains(manifest.entry) || !seen.Contains("init.lua")) throw new IOException("Incomplete release manifest.");
            return manifest;
        }
        private void EnsureGameClosed()
        {
            // Each Process is disposed by the using block.
            foreach (var name in new[]{"BrareroClient","otclient_gl","otclient_dx"}) foreach (var process in Process.GetProcessesByName(name)) using (process)
            {
                string file;
                // If the module path cannot be read, a process that has exited is skipped. A live
                // one is assumed to be the game.
                try { file = process.MainModule.FileName; } catch { if (process.HasExited) continue; throw new GameRunningException(); }
                var dir = Path.GetDirectoryName(file);
                if (dir.Equals(Root, StringComparison.OrdinalIgnoreCase) || dir.Equals(Path.Combine(Root,NativeRuntimeName),StringComparison.OrdinalIgnoreCase)) throw new GameRunningException();
            }
        }
        /// <summary>
        /// Flush(true) pushes the bytes to disk before returning, so the journal and marker survive
        /// a crash.
        /// </summary>
        private static void DurableWrite(string path, string content)
        {
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None)) { var bytes = Encoding.UTF8.GetBytes(content); stream.Write(bytes,0,bytes.Length); stream.Flush(true); }
        }
        private string Stage(string rel) { return Path.Combine(tx, "new", rel.Replace('/', Path.DirectorySeparatorChar)); }
        private string Backup(string rel) { return Path.Combine(tx, "old", rel.Replace('/', Path.DirectorySeparatorChar)); }
        /// <summary>
        /// Clears the transaction folder. If a journal exists without a committed marker, it first
        /// undoes the install in reverse order. With no journal, Root was never touched and the
        /// folder is only deleted.
        /// </summary>
        public void Recover()
        {
            NoLinks(work); NoLinks(tx);
            if (!Directory.Exists(tx)) return;
            var journal = Path.Combine(tx, "journal.json");
            if (File.Exists(journal) && !File.Exists(Path.Combine(tx, "committed")))
            {
                checkGame(); var transaction = Json.Deserialize<Transaction>(File.ReadAllText(journal));
                foreach (var change in transaction.files.AsEnumerable().Reverse())
                {
                    var target = Target(change.path); var backup = Backup(change.path); NoLinks(backup);
                    // A file that existed before gets its backup moved back. A file that was new
                    // is deleted only if its staged copy is gone, meaning it had already been
                    // moved into place.
                    if (change.original && File.Exists(backup)) { if (File.Exists(target)) File.Replace(backup, target, null); else File.Move(backup, target); }
                    else if (!change.original && !File.Exists(Stage(change.path)) && File.Exists(target)) File.Delete(target);
                }
            }
            // Checks every entry for links before the recursive delete.
            foreach (var path in Directory.EnumerateFileSystemEntries(tx,"*",SearchOption.AllDirectories)) NoLinks(path);
            Directory.Delete(tx, true);
        }
        /// <summary>
        /// Returns one verified chunk. It tries the local .gz cache first and deletes a cache copy
        /// that fails. Otherwise it downloads up to three times and caches the packed bytes only
        /// after they verify.
        /// </summary>
        private byte[] GetChunk(Chunk chunk, Action<long> received)
        {
            var cache = Path.Combine(work, "chunks", chunk.h + ".gz"); NoLinks(cache); byte[] packed = null;
            if (File.Exists(cache))
            {
                packed = File.ReadAllBytes(cache);
                try { return Inflate(packed, chunk); } catch { File.Delete(cache); }
            }
            Exception last = null;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    // Objects are sharded by the first two hex characters: hash "ab12…" is fetched
                    // from "objects/ab/ab12….gz".
                    packed = liveDownload ? Download("objects/" + chunk.h.Substring(0, 2) + "/" + chunk.h + ".gz", chunk.z + 1, received) : fetch("objects/" + chunk.h.Substring(0, 2) + "/" + chunk.h + ".gz", chunk.z + 1);
                    Downloaded += packed.Length; var raw = Inflate(packed, chunk);
                    Directory.CreateDirectory(Path.GetDirectoryName(cache)); File.WriteAllBytes(cache, packed);
                    return raw;
                }
                catch (Exception ex) { last = ex; }
            }
            throw new IOException("A downloaded file failed verification. Select RETRY.", last);
        }
        /// <summary>
        /// Accepts the data only if the packed length equals z, it inflates to exactly n bytes with
        /// nothing left over, and the SHA-256 of the result matches h.
        /// </summary>
        private static byte[] Inflate(byte[] packed, Chunk chunk)
        {
            if (packed.Length != chunk.z) throw new IOException("Compressed size mismatch.");
            var raw = new byte[chunk.n]; using (var source = new MemoryStream(packed)) using (var gzip = new GZipStream(source, CompressionMode.Decompress))
            {
                int total = 0, count;
                while (total < raw.Length && (count = gzip.Read(raw, total, raw.Length - total)) > 0) total += count;
                if (total != raw.Length || gzip.ReadByte() != -1 || Hash(raw) != chunk.h) throw new IOException("Chunk checksum mismatch.");
            }
            return raw;
        }
        /// <summary>
        /// Writes the new file into the staging folder one chunk at a time, then checks the
        /// whole-file hash. Progress maps prepared bytes onto 40–85.
        /// </summary>
        private void Prepare(Entry entry, int index, int count, long prepared, long total, byte[] hashBuffer)
        {
            var stage = Stage(entry.path); var target = Target(entry.path); Directory.CreateDirectory(Path.GetDirectoryName(stage));
            string label = "Updating " + entry.path + "  (" + (index + 1) + "/" + count + ")";
            // Math.Max avoids dividing by zero.
            Action<double> report = bytes => Report(label, 40 + (int)(45.0 * (prepared + bytes) / Math.Max(1L,total)));
            using (var output = new FileStream(stage, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var old = File.Exists(target) ? new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read) : null)
            {
                long offset = 0;
                foreach (var chunk in entry.chunks)
                {
                    // Scales compressed bytes received to uncompressed progress. Half of z
                    // downloaded reports offset + n/2.
                    Action<long> chunkReport = b => report(offset + chunk.n * Math.Min(1.0, (double)b / chunk.z));
                    report(offset); byte[] data = null;
                    // Reuses the current file's bytes at the same offset when a whole chunk is
                    // there and its hash matches, so only changed pieces are downloaded.
                    if (old != null && old.Length >= offset + chunk.n) { var local = new byte[chunk.n]; old.Position = offset; int got = 0, r; while (got < local.Length && (r = old.Read(local, got, local.Length - got)) > 0) got += r; if (got == local.Length && Hash(local) == chunk.h) data = local; }
                    if (data == null) data = GetChunk(chunk, chunkReport);
                    output.Write(data, 0, data.Length); offset += chunk.n; report(offset);
                }
                output.Flush(true);
            }
            if (HashFile(stage, null, hashBuffer) != entry.sha256) throw new IOException("Completed file failed verification: " + entry.path);
        }
        /// <summary>
        /// Holding the lock file with FileShare.None makes a second concurrent Run on the same
        /// folder fail to open it.
        /// </summary>
        public UpdateResult Run(string manifestName="stable.json")
        {
            lastPercent = 0; NoLinks(Root); Directory.CreateDirectory(work); NoLinks(work);
            using (new FileStream(Path.Combine(work, "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                checkGame(); Recover(); Report("Checking the latest Brarero release...", 0);
                var manifest = ReadManifest(fetch(manifestName, 32 * 1024 * 1024));
                var changed = new List<Entry>();
                var hashBuffer = new byte[HashBufferSize];
                // The extra 1 per file lets zero-byte files still move the progress bar.
                long checkedTotal = 0, total = manifest.files.Sum(f => f.size + 1L);
                foreach (var entry in manifest.files)
                {
                    var targetPath = Target(entry.path);
                    string label = "Checking " + entry.path;
                    Action<long> check = bytes => Report(label, (int)(40.0 * (checkedTotal + bytes) / total));
                    check(0);
                    var info = new FileInfo(targetPath);
                    // The length check comes first, so files with the wrong size are never hashed.
                    if (!info.Exists || info.Length != entry.size || HashFile(targetPath, check, hashBuffer) != entry.sha256) changed.Add(entry);
                    checkedTotal += entry.size + 1; Report(label, (int)(40.0 * checkedTotal / total));
                }
                if (changed.Count > 0)
                {
                    // Needs room for the staged files plus the cached chunks, plus 64 MiB. A 10
                    // MiB file with 6 MiB of chunks needs 80 MiB.
                    long needed = changed.Sum(f => f.size + f.chunks.Sum(c => (long)c.z)) + 64L*1024*1024;
                    if (new DriveInfo(Path.GetPathRoot(Root)).AvailableFreeSpace < needed) throw new IOException("Not enough disk space. Free at least " + Math.Ceiling(needed/1048576.0) + " MB and try again.");
                    Directory.CreateDirectory(tx);
                    try
                    {
                        long prepared = 0, preparedTotal = changed.Sum(f=>f.size + 1L);
                        // Every changed file is staged and verified before any client file is
                        // touched.
                        for (int i = 0; i < changed.Count; i++) { Prepare(changed[i], i, changed.Count, prepared, preparedTotal, hashBuffer); prepared += changed[i].size + 1; Report("Updating " + changed[i].path, 40 + (int)(45.0 * prepared / preparedTotal)); }
                        checkGame();
                        // original records whether the target existed. That chooses
                        // Replace-with-backup or Move here, and restore or delete in Recover.
                        var transaction = new Transaction(); foreach (var entry in changed) transaction.files.Add(new Change { path = entry.path, original = File.Exists(Target(entry.path)) });
                        // Writing under a temporary name and then renaming means journal.json only
                        // ever appears complete.
                        DurableWrite(Path.Combine(tx, "journal.pending"), Json.Serialize(transaction)); File.Move(Path.Combine(tx,"journal.pending"), Path.Combine(tx,"journal.json"));
                        for (int i = 0; i < transaction.files.Count; i++)
                        {
                            var change=transaction.files[i];var target=Target(change.path);var backup=Backup(change.path);Directory.CreateDirectory(Path.GetDirectoryName(target));Directory.CreateDirectory(Path.GetDirectoryName(backup));
                            Report("Installing verified files...", 85 + (int)(14.0 * i / transaction.files.Count));
                            // File.Replace installs the staged file and moves the old one into the
                            // backup folder in one call.
                            if (change.original) File.Replace(Stage(change.path),target,backup); else File.Move(Stage(change.path),target);
                            if (AfterReplace != null) AfterReplace(i);
                        }
                        // Once this marker exists, Recover no longer rolls back and only deletes
                        // the transaction folder.
                        DurableWrite(Path.Combine(tx,"committed"),manifest.version);
                    }
                    catch { Recover(); throw; }
                    Recover();
                }
                // Cached chunks are removed after success, so the cache only speeds up a retry
                // after a failed run.
                var chunks = Path.Combine(work,"chunks"); if (Directory.Exists(chunks)) foreach (var file in Directory.GetFiles(chunks,"*.gz")) { NoLinks(file); File.Delete(file); }
                DurableWrite(Path.Combine(work,"release.txt"),manifest.version); Report("Up to date. Ready to play.",100);
                return new UpdateResult{version=manifest.version,changed=changed.Count,downloaded=Downloaded};
            }
        }
    }
    public sealed class LauncherRelease
    {
        /// <summary>
        /// size is an int, so it holds at most int.MaxValue bytes.
        /// </summary>
        public int schema; public string version, build, sha256, file; public int size;
    }
    public sealed class LauncherPlan
    {
        public string target, oldHash, token; public int parent; public long started;
    }
    public sealed class LauncherUpdate {
        public string stage;
        public LauncherRelease release;
    }
}
