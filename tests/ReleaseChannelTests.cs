/*
 * Tests ReleaseChannel against an HttpListener on a free loopback port that serves a path-to-bytes
 * dictionary, with manifests signed by an RSA key made per instance whose public XML the channel
 * is given. Publish puts a signed manifest and a zip into the dictionary; Update asks the channel
 * to fetch and install; Serve records every requested path so tests can count downloads. The
 * dictionary and request list are shared between the test thread and the server thread under one
 * lock, and Dispose closes the listener and deletes the per-instance cache folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

// The update client against a small HTTP site on loopback (testLoopback), with a key made here.
public sealed class ReleaseChannelTests : IDisposable
{
    /// <summary>
    /// Paths use forward slashes as zip entry names; AReleaseMissingAClientFileIsRefused leaves out
    /// MMOTestbox.dll.
    /// </summary>
    private static readonly string[] Layout = { "MMOTestbox.GameLauncher.exe", "MMOTestbox.dll", "Cache/pc/levels/eelwicktownplan/eelwicktownplan.spawnable" };
    /// <summary>
    /// The channel is given only this key's public half, so manifests signed by any other key fail.
    /// </summary>
    private readonly RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048);
    private readonly Dictionary<string, byte[]> site = new Dictionary<string, byte[]>();
    /// <summary>
    /// Records 404s too, so a download can be counted even when it fails.
    /// </summary>
    private readonly List<string> requests = new List<string>();
    private readonly HttpListener listener = new HttpListener();
    private readonly string cache = Path.Combine(Path.GetTempPath(), "eelwick-" + Guid.NewGuid().ToString("N"));
    private readonly ReleaseChannel channel;

    public ReleaseChannelTests()
    {
        // Port 0 lets the system pick a free port, which is read and released before HttpListener
        // claims it.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        var origin = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
        port.Stop();
        listener.Prefixes.Add(origin);
        listener.Start();
        // Background, so a server still blocked in GetContext does not keep the process alive.
        new Thread(Serve) { IsBackground = true }.Start();
        channel = new ReleaseChannel(new Uri(origin), key.ToXmlString(false), cache, true);
    }

    public void Dispose()
    {
        // Closing makes the blocked GetContext throw, which Serve catches to end its loop.
        listener.Close();
        if (Directory.Exists(cache)) Directory.Delete(cache, true);
    }

    private void Serve()
    {
        try
        {
            while (true)
            {
                var context = listener.GetContext();
                var path = context.Request.Url.AbsolutePath;
                byte[] body;
                // Lookup and logging share the lock with Publish; an unknown path leaves body null
                // and gets 404.
                lock (site) { requests.Add(path); site.TryGetValue(path, out body); }
                if (body == null) context.Response.StatusCode = 404;
                else context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
        catch (HttpListenerException) { }
        catch (ObjectDisposedException) { }
    }

    private static byte[] Zip(params string[] names)
    {
        using (var buffer = new MemoryStream())
        {
            using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create))
            {
                foreach (var name in names)
                {
                    // Each entry holds its own name as text, so entries differ in content.
                    using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(name);
                }
            }
            return buffer.ToArray();
        }
    }

    private static string Hex(byte[] data)
    {
        // Lowercase hex without dashes, 64 characters, the same form as the digest in the
        // manifest.
        using (var hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    private static byte[] Manifest(RSACryptoServiceProvider signer, long version, string sha256, long bytes)
    {
        var body = Encoding.UTF8.GetBytes("{\"schema\":1,\"version\":" + version + ",\"client\":{\"sha256\":\"" + sha256 + "\",\"bytes\":" + bytes + "}}");
        // Two Base64 lines, body then signature; RSACryptoServiceProvider signs with PKCS#1 v1.5
        // padding over a SHA-256 hash.
        return Encoding.ASCII.GetBytes(Convert.ToBase64String(body) + "\n" + Convert.ToBase64String(signer.SignData(body, "SHA256")) + "\n");
    }

    // Publishes a release on the site: the signed manifest names zip's digest and size; served is
    // what is sent under that digest.
    private string Publish(long version, byte[] zip, byte[] served = null)
    {
        // The manifest names the digest and size of zip, not of served, so a different served body
        // fails the checksum.
        var sha256 = Hex(zip);
        lock (site)
        {
            site["/releases/stable.manifest"] = Manifest(key, version, sha256, zip.Length);
            site["/releases/" + sha256 + ".zip"] = served ?? zip;
        }
        return sha256;
    }

    private string Update()
    {
        // The progress callback is ignored and the token is never cancelled.
        return channel.Update("client", delegate { }, CancellationToken.None);
    }

    [Fact]
    public void UpdateInstallsTheSignedReleaseOnceAndKeepsIt()
    {
        var sha256 = Publish(1, Zip(Layout));
        var installed = Update();
        // The install folder is the first 24 hex characters of the digest under cache/releases.
        Assert.Equal(Path.Combine(cache, "releases", sha256.Substring(0, 24)), installed);
        Assert.Equal(sha256, File.ReadAllText(Path.Combine(installed, ".release-sha256")));
        Assert.Equal(installed, channel.Cached("client"));
        Assert.Equal(installed, Update());
        // One zip request across two Update calls shows the second reused the install.
        Assert.Single(requests, "/releases/" + sha256 + ".zip");
    }

    [Fact]
    public void AManifestWithABadSignatureIsRefused()
    {
        var zip = Zip(Layout);
        // Signed by a fresh key, so the check with the channel's public key must fail.
        var forged = Manifest(new RSACryptoServiceProvider(2048), 1, Hex(zip), zip.Length);
        Assert.Equal("The update manifest signature is invalid.", Assert.Throws<InvalidDataException>(() => channel.ReadManifest(forged)).Message);
    }

    [Fact]
    public void AnOlderOrConflictingReleaseIsRefusedAsARollback()
    {
        Publish(2, Zip(Layout));
        var installed = Update();
        Publish(1, Zip(Layout));
        Assert.Throws<InvalidDataException>(() => Update());
        // Same version 2 as the install but an extra entry, so a different digest for a version
        // already installed.
        Publish(2, Zip(Layout[0], Layout[1], Layout[2], "other"));
        Assert.Throws<InvalidDataException>(() => Update());
        // The refused releases leave the first install in place.
        Assert.Equal(installed, channel.Cached("client"));
    }

    [Fact]
    public void ADownloadThatDoesNotMatchItsDigestIsNotInstalled()
    {
        var zip = Zip(Layout);
        var tampered = (byte[])zip.Clone();
        // Flipping the low bit of the last byte changes the digest without changing the size.
        tampered[tampered.Length - 1] ^= 1;
        Publish(1, zip, tampered);
        Assert.Equal("The update did not match its signed checksum.", Assert.Throws<InvalidDataException>(() => Update()).Message);
        // The releases folder is expected to exist but be empty after the failed check.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(cache, "releases")));
        Assert.Null(channel.Cached("client"));
    }

    [Fact]
    public void AReleaseMissingAClientFileIsRefused()
    {
        Publish(1, Zip(Layout[0], Layout[2]));
        Assert.Equal("The signed release is missing required game files.", Assert.Throws<InvalidDataException>(() => Update()).Message);
        Assert.Null(channel.Cached("client"));
    }

    [Theory]
    [InlineData("../outside.dll", "game.dll")]
    [InlineData("Game.dll", "game.dll")]
    public void ExtractRefusesUnsafeAndDuplicateNames(string first, string second)
    {
        using (var zip = new MemoryStream(Zip(first, second)))
        {
            // ../outside.dll would resolve to cache/outside.dll; Game.dll and game.dll differ only
            // by case and count as one name.
            Assert.Throws<InvalidDataException>(() => ReleaseChannel.Extract(zip, Path.Combine(cache, "staging"), CancellationToken.None));
        }
        Assert.False(File.Exists(Path.Combine(cache, "outside.dll")));
    }
}
