/*
 * Stand-in release publisher (not the real release tooling). It writes the signed releases that
 * the stand-in server hands to the launcher, signing them with a key file it is given:
 *   publish.exe keygen KEY.xml                       makes an RSA key pair; prints the public key
 *   publish.exe client KEY.xml FOLDER OUT VERSION    client release: OUT/stable.json, OUT/objects/xx/<hash>.gz
 *   publish.exe launcher KEY.xml SoltaLin.exe OUT    launcher release: OUT/stable.json, OUT/objects/<sha256>.exe
 * The signature is PKCS#1 v1.5 over the SHA-256 of the payload bytes. Build: mcs -r:System.Web.Extensions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

static class Publisher
{
    const int ChunkSize = 4194304;
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "keygen")
        {
            using (var rsa = new RSACryptoServiceProvider(3072)) { rsa.PersistKeyInCsp = false; File.WriteAllText(args[1], rsa.ToXmlString(true)); Console.WriteLine(rsa.ToXmlString(false)); }
            return 0;
        }
        if (args.Length == 5 && args[0] == "client") { Write(args[1], args[3], Client(args[2], args[3], args[4])); return 0; }
        if (args.Length == 4 && args[0] == "launcher") { Write(args[1], args[3], Launcher(args[2], args[3])); return 0; }
        Console.Error.WriteLine("usage: publish.exe keygen KEY | client KEY FOLDER OUT VERSION | launcher KEY EXE OUT");
        return 2;
    }

    static string Sha(byte[] data) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }

    /// <summary>Signs the payload and writes the envelope as OUT/stable.json.</summary>
    static void Write(string keyFile, string output, object release)
    {
        byte[] payload = Encoding.UTF8.GetBytes(Json.Serialize(release));
        byte[] signature;
        using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(File.ReadAllText(keyFile)); signature = rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256")); }
        File.WriteAllText(Path.Combine(output, "stable.json"), Json.Serialize(new Dictionary<string, object> { { "payload", Convert.ToBase64String(payload) }, { "signature", Convert.ToBase64String(signature) } }));
        Console.WriteLine("published " + Path.Combine(output, "stable.json"));
    }

    /// <summary>Every file under the folder, cut into 4 MiB chunks named by their raw SHA-256 and stored gzip-compressed.</summary>
    static object Client(string folder, string output, string version)
    {
        var files = new List<object>();
        string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
        foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            byte[] data = File.ReadAllBytes(file);
            var chunks = new List<object>();
            for (int offset = 0; offset < data.Length; offset += ChunkSize)
            {
                byte[] raw = data.Skip(offset).Take(Math.Min(ChunkSize, data.Length - offset)).ToArray();
                string hash = Sha(raw);
                byte[] packed;
                using (var mem = new MemoryStream()) { using (var gzip = new GZipStream(mem, CompressionMode.Compress)) gzip.Write(raw, 0, raw.Length); packed = mem.ToArray(); }
                string dir = Path.Combine(output, "objects", hash.Substring(0, 2));
                Directory.CreateDirectory(dir); File.WriteAllBytes(Path.Combine(dir, hash + ".gz"), packed);
                chunks.Add(new Dictionary<string, object> { { "h", hash }, { "n", raw.Length }, { "z", packed.Length } });
            }
            files.Add(new Dictionary<string, object> { { "path", file.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/') }, { "sha256", Sha(data) }, { "size", data.LongLength }, { "chunks", chunks } });
        }
        return new Dictionary<string, object> { { "schema", 1 }, { "version", version }, { "entry", "BrareroClient.exe" }, { "files", files } };
    }

    /// <summary>The launcher binary stored under its own hash, described by its file version.</summary>
    static object Launcher(string exe, string output)
    {
        byte[] data = File.ReadAllBytes(exe);
        string hash = Sha(data);
        Directory.CreateDirectory(Path.Combine(output, "objects"));
        File.WriteAllBytes(Path.Combine(output, "objects", hash + ".exe"), data);
        return new Dictionary<string, object> { { "schema", 1 }, { "build", FileVersionInfo.GetVersionInfo(exe).FileVersion }, { "version", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") },
            { "sha256", hash }, { "file", "objects/" + hash + ".exe" }, { "size", data.Length } };
    }
}
