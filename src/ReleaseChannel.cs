/*
 * Fetches a signed release manifest from a fixed origin, downloads the archive it names, and
 * installs it into a per-digest folder under a local cache. ReadManifest checks the RSA signature
 * before parsing the JSON. Update holds an exclusive lock file while it compares the offered
 * manifest with the cached one, downloads and hashes the archive, extracts it into a pending
 * folder, checks the required files, and moves the result into place. It writes the cached
 * manifest last. Cached and Complete let callers find an installed release without network access,
 * using that cached manifest to locate the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

internal sealed class ReleasePackage
{
    public string sha256 { get; set; }

    public long bytes { get; set; }
}

/// <summary>
/// ReadManifest accepts only schema 1, a version of 1 or more, a valid client package, and a world
/// package that is either absent or valid.
/// </summary>
internal sealed class ReleaseManifest
{
    public int schema { get; set; }

    public long version { get; set; }

    public ReleasePackage client { get; set; }

    public ReleasePackage world { get; set; }
}

internal sealed class ReleaseChannel
{
    /// <summary>
    /// Upper bound in bytes for the raw manifest file, the downloaded manifest response, and the
    /// JSON length given to the serializer.
    /// </summary>
    private const int ManifestLimit = 32768;
    /// <summary>
    /// Largest archive size a manifest may declare; Valid rejects any package above it.
    /// </summary>
    private const long ArchiveLimit = 8589934592L;
    /// <summary>
    /// Budget for total uncompressed bytes that Extract may write across all entries of one
    /// archive.
    /// </summary>
    private const long ExpandedLimit = 25769803776L;

    /// <summary>
    /// Exactly 64 lowercase hex characters, the same form Download produces from a computed hash,
    /// so plain string equality works.
    /// </summary>
    private static readonly Regex Digest = new Regex("\\A[0-9a-f]{64}\\z");
    /// <summary>
    /// Matches a reserved device name as a whole path segment or followed by a dot, such as NUL or
    /// com1.txt, in any letter case.
    /// </summary>
    private static readonly Regex Device = new Regex("\\A(CON|PRN|AUX|NUL|COM[0-9¹²³]|LPT[0-9¹²³])(?:\\.|\\z)",
        RegexOptions.IgnoreCase);

    private readonly Uri origin;
    private readonly string publicKey;
    private readonly string localRoot;

    public ReleaseChannel(Uri url, string key, string cache, bool testLoopback = false)
    {
        if (!url.IsAbsoluteUri
            || (url.Scheme != "https" && (!testLoopback || !url.IsLoopback || url.Scheme != "http"))
            || url.AbsolutePath != "/" || url.UserInfo.Length != 0 || url.Query.Length != 0 || url.Fragment.Length != 0)
        {
            throw new ArgumentException("The update site must be an HTTPS origin.");
        }
        origin = url;
        publicKey = key;
        localRoot = cache;
    }

    /// <summary>
    /// Lists the files, relative to an install root, that must exist for a kind to count as
    /// installed; any kind but client or world throws, and Cached and Update call this first just
    /// to validate kind.
    /// </summary>
    private static string[] Required(string kind)
    {
        if (kind == "client")
        {
            return new string[]
            {
                "MMOTestbox.GameLauncher.exe",
                "MMOTestbox.dll",
                "Cache/pc/levels/eelwicktownplan/eelwicktownplan.spawnable"
            };
        }
        if (kind == "world")
        {
            return new string[]
            {
                "WorldForgeSample.GameLauncher.exe",
                "T0AD3DE_WorldForge.dll",
                "Worlds/Prilerel/world.definition",
                "Worlds/Prilerel/baseline.wfh",
                "Worlds/Prilerel/world.checkpoint",
                "Cache/pc/levels/defaultlevel/defaultlevel.spawnable"
            };
        }
        throw new ArgumentException("Unknown package.");
    }

    /// <summary>
    /// Only checks that each required file exists, not its contents; a null or empty root counts as
    /// not installed.
    /// </summary>
    public static bool Complete(string root, string kind)
    {
        if (string.IsNullOrEmpty(root)) return false;
        foreach (string file in Required(kind))
        {
            if (!File.Exists(Path.Combine(root, file))) return false;
        }
        return true;
    }

    /// <summary>
    /// Any kind other than client maps to world, so callers validate kind beforehand through
    /// Required.
    /// </summary>
    private static ReleasePackage Select(ReleaseManifest manifest, string kind)
    {
        return kind == "client" ? manifest.client : manifest.world;
    }

    /// <summary>
    /// A package needs a well-formed digest and a size in the range 1 to ArchiveLimit bytes.
    /// </summary>
    private static bool Valid(ReleasePackage package)
    {
        return package != null && package.sha256 != null && Digest.IsMatch(package.sha256)
            && package.bytes > 0L && package.bytes <= ArchiveLimit;
    }

    /// <summary>
    /// Expects ASCII text of two lines: the base64 JSON body, then a base64 RSA signature over that
    /// body. Trailing CR and LF are trimmed first, so a final newline is allowed, but any extra
    /// line makes the count differ from two and fails. Bad base64 surfaces as FormatException
    /// rather than InvalidDataException.
    /// </summary>
    internal ReleaseManifest ReadManifest(byte[] raw)
    {
        if (raw.Length == 0 || raw.Length > ManifestLimit)
        {
            throw new InvalidDataException("Invalid update manifest length.");
        }
        string text = Encoding.ASCII.GetString(raw).TrimEnd('\r', '\n');
        string[] lines = text.Split('\n');
        if (lines.Length != 2)
        {
            throw new InvalidDataException("Invalid update manifest.");
        }
        byte[] body = Convert.FromBase64String(lines[0]);
        byte[] signature = Convert.FromBase64String(lines[1]);
        using (var rsa = new RSACryptoServiceProvider(new CspParameters(24)))
        {
            // The key is loaded into a temporary container that is not persisted after disposal.
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(publicKey);
            // The signature is checked with SHA-256 over the decoded body bytes before any JSON is
            // parsed.
            if (!rsa.VerifyData(body, CryptoConfig.MapNameToOID("SHA256"), signature))
            {
                throw new InvalidDataException("The update manifest signature is invalid.");
            }
        }
        // Caps on string length and nesting make the serializer reject an oversize or deeply
        // nested body.
        var serializer = new JavaScriptSerializer { MaxJsonLength = ManifestLimit, RecursionLimit = 6 };
        ReleaseManifest manifest = serializer.Deserialize<ReleaseManifest>(Encoding.UTF8.GetString(body));
        if (manifest == null || manifest.schema != 1 || manifest.version < 1L || !Valid(manifest.client)
            || (manifest.world != null && !Valid(manifest.world)))
        {
            throw new InvalidDataException("The update manifest is unsupported.");
        }
        return manifest;
    }

    /// <summary>
    /// Path of the last accepted raw manifest for a kind, for example client.manifest under the
    /// cache root.
    /// </summary>
    private string State(string kind)
    {
        return Path.Combine(localRoot, kind + ".manifest");
    }

    /// <summary>
    /// A release folder is named by the first 24 hex characters of its archive digest.
    /// </summary>
    private string InstallPath(string sha256)
    {
        return Path.Combine(localRoot, "releases", sha256.Substring(0, 24));
    }

    /// <summary>
    /// A folder counts as installed only when all required files exist and the marker, written near
    /// the end of Update, holds exactly this digest; a partial extraction has no marker and fails.
    /// </summary>
    private static bool Installed(string path, string kind, string digest)
    {
        if (!Complete(path, kind)) return false;
        string marker = Path.Combine(path, ".release-sha256");
        return File.Exists(marker) && File.ReadAllText(marker) == digest;
    }

    /// <summary>
    /// Returns null instead of throwing for a missing, oversize, unreadable, badly signed or
    /// malformed cached manifest, so callers treat any such state as nothing installed.
    /// </summary>
    private ReleaseManifest CachedManifest(string kind)
    {
        string path = State(kind);
        if (!File.Exists(path) || new FileInfo(path).Length > ManifestLimit) return null;
        try
        {
            return ReadManifest(File.ReadAllBytes(path));
        }
        catch (InvalidDataException) { return null; }
        catch (IOException) { return null; }
        catch (FormatException) { return null; }
        catch (CryptographicException) { return null; }
        catch (InvalidOperationException) { return null; }
        catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// Returns null when no manifest is cached, when it has no package for this kind, or when that
    /// folder fails Installed.
    /// </summary>
    public string Cached(string kind)
    {
        Required(kind);
        ReleaseManifest manifest = CachedManifest(kind);
        ReleasePackage package = manifest == null ? null : Select(manifest, kind);
        string path = package == null ? null : InstallPath(package.sha256);
        if (package == null || !Installed(path, kind, package.sha256)) return null;
        return path;
    }

    private HttpWebRequest Request(string path, int timeout)
    {
        // The path is resolved relative to origin, whose path is always "/".
        var request = (HttpWebRequest)WebRequest.Create(new Uri(origin, path));
        // A redirect is not followed, so the callers' OK status checks reject it.
        request.AllowAutoRedirect = false;
        request.Timeout = timeout;
        // ReadWriteTimeout applies to stream reads and is kept at 5 seconds or more.
        request.ReadWriteTimeout = Math.Max(timeout, 5000);
        return request;
    }

    private byte[] FetchManifest(CancellationToken cancellation)
    {
        HttpWebRequest request = Request("releases/stable.manifest", 6000);
        // Bypasses HTTP caches so that an older stored manifest is not returned.
        request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        // Cancelling aborts the request, which makes a blocked GetResponse or Read throw.
        using (cancellation.Register(request.Abort))
        using (var response = (HttpWebResponse)request.GetResponse())
        using (Stream stream = response.GetResponseStream())
        using (var buffer = new MemoryStream())
        {
            // A missing ContentLength reads as -1 and passes; the loop below still enforces the
            // limit.
            if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > ManifestLimit)
            {
                throw new InvalidDataException("The update site returned an invalid manifest response.");
            }
            byte[] chunk = new byte[2048];
            int read;
            while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
            {
                // Checked before writing, so no more than ManifestLimit bytes are kept even when
                // the server omits or understates ContentLength.
                if (buffer.Length + read > ManifestLimit)
                {
                    throw new InvalidDataException("The update manifest is too large.");
                }
                buffer.Write(chunk, 0, read);
            }
            return buffer.ToArray();
        }
    }

    /// <summary>
    /// Streams the archive to path, failing if the file already exists, and enforces the signed
    /// size during transfer. It then rereads the whole file and compares its SHA-256 with the
    /// signed digest. On failure the partial file stays behind; Update removes it by deleting its
    /// pending folder.
    /// </summary>
    private void Download(ReleasePackage package, string path, Action<string, int> progress, CancellationToken cancellation)
    {
        HttpWebRequest request = Request("releases/" + package.sha256 + ".zip", 25000);
        using (cancellation.Register(request.Abort))
        using (var response = (HttpWebResponse)request.GetResponse())
        using (Stream stream = response.GetResponseStream())
        using (FileStream file = File.Open(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            // An unknown length of -1 is allowed, and the byte count below catches any mismatch.
            if (response.StatusCode != HttpStatusCode.OK
                || (response.ContentLength >= 0L && response.ContentLength != package.bytes))
            {
                throw new InvalidDataException("The download size does not match the signed release.");
            }
            byte[] chunk = new byte[1048576];
            int lastPercent = -1;
            long total = 0L;
            int read;
            while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
            {
                total += read;
                if (total > package.bytes)
                {
                    throw new InvalidDataException("The download exceeded the signed size.");
                }
                file.Write(chunk, 0, read);
                // Multiplying before dividing keeps the percent from rounding to 0 until the end;
                // for example, bytes 200 and total 50 give 25. Progress is reported only when the
                // value changes.
                int percent = (int)(100L * total / package.bytes);
                if (percent != lastPercent)
                {
                    lastPercent = percent;
                    progress("Downloading update", percent);
                }
            }
            if (total != package.bytes)
            {
                throw new InvalidDataException("The update download ended early.");
            }
        }

        // A value of -1 signals a step with no percentage.
        progress("Verifying download", -1);
        using (SHA256 hash = SHA256.Create())
        using (FileStream file = File.OpenRead(path))
        {
            // Lowercase hex without dashes, matching the Digest form of package.sha256.
            string actual = BitConverter.ToString(hash.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
            if (actual != package.sha256)
            {
                throw new InvalidDataException("The update did not match its signed checksum.");
            }
        }
    }

    /// <summary>
    /// Checks each entry's path before unpacking it under staging: every segment must be non-empty,
    /// must not end in a dot or space, must contain no invalid file name characters, and must not
    /// be a device name. The resolved target must stay inside the staging root and appear only
    /// once. Declared sizes count against ExpandedLimit, and each entry must yield exactly its
    /// declared length.
    /// </summary>
    internal static void Extract(Stream stream, string staging, CancellationToken cancellation)
    {
        Directory.CreateDirectory(staging);
        // Ending the root with one separator keeps the prefix test from accepting a sibling folder
        // such as staging2.
        string root = Path.GetFullPath(staging).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long expanded = 0L;
        byte[] chunk = new byte[131072];
        // leaveOpen is true, so the caller still owns and disposes the stream.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Read, true))
        {
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                cancellation.ThrowIfCancellationRequested();
                // Backslashes become separators, so Windows-style names are split and checked as
                // well.
                string name = entry.FullName.Replace('\\', '/');
                bool isDirectory = name.EndsWith("/", StringComparison.Ordinal);
                // A name such as a/b/ yields the segments a and b; a leading or doubled slash
                // yields an empty segment, which is rejected below.
                string[] parts = name.TrimEnd('/').Split('/');
                foreach (string part in parts)
                {
                    if (part.Length == 0 || part.EndsWith(".", StringComparison.Ordinal)
                        || part.EndsWith(" ", StringComparison.Ordinal)
                        || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Device.IsMatch(part))
                    {
                        throw new InvalidDataException("The update contains an invalid file path.");
                    }
                }
                string target = Path.GetFullPath(Path.Combine(root, Path.Combine(parts)));
                // The seen set ignores case, so File.txt and file.txt in one archive count as
                // duplicates.
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !seen.Add(target))
                {
                    throw new InvalidDataException("The update contains a duplicate or unsafe file path.");
                }
                if (isDirectory)
                {
                    Directory.CreateDirectory(target);
                    continue;
                }
                // Written as a subtraction so the sum cannot overflow; if expanded is
                // ExpandedLimit minus 10, any entry longer than 10 bytes is refused.
                if (entry.Length > ExpandedLimit - expanded)
                {
                    throw new InvalidDataException("The unpacked update exceeds the install limit.");
                }
                expanded += entry.Length;
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (Stream input = entry.Open())
                using (FileStream output = File.Open(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    long written = 0L;
                    int read;
                    while ((read = input.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        written += read;
                        // The declared length is enforced against the bytes actually decompressed.
                        if (written > entry.Length)
                        {
                            throw new InvalidDataException("An update file expanded past its expected size.");
                        }
                        output.Write(chunk, 0, read);
                    }
                    if (written != entry.Length)
                    {
                        throw new InvalidDataException("An update file was truncated.");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the install folder for kind, downloading and installing a release when needed.
    /// install.lock is held with no sharing for the whole run, so a concurrent Update fails to open
    /// it and throws.
    /// </summary>
    public string Update(string kind, Action<string, int> progress, CancellationToken cancellation)
    {
        Required(kind);
        Directory.CreateDirectory(localRoot);
        using (File.Open(Path.Combine(localRoot, "install.lock"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
        {
            progress("Checking for updates", -1);
            byte[] raw = FetchManifest(cancellation);
            ReleaseManifest offered = ReadManifest(raw);
            // Null means no valid cached manifest, so the version check below is skipped.
            ReleaseManifest current = CachedManifest(kind);
            ReleasePackage package = Select(offered, kind);
            // With no package of this kind offered, the existing install, if any, is returned and
            // nothing is changed.
            if (package == null) return Cached(kind);

            ReleasePackage installed = current == null ? null : Select(current, kind);
            if (installed != null)
            {
                // Cached version 5 and offered 4 throws; offered 5 with a different digest also
                // throws; offered 5 with the same digest passes.
                if (offered.version < current.version
                    || (offered.version == current.version && package.sha256 != installed.sha256))
                {
                    throw new InvalidDataException("The update site offered an older or conflicting release.");
                }
            }

            string destination = InstallPath(package.sha256);
            if (!Installed(destination, kind, package.sha256))
            {
                string releases = Path.GetDirectoryName(destination);
                Directory.CreateDirectory(releases);
                // Staging is done in a random pending folder inside the cache root, on the same
                // volume as the releases folder, which Directory.Move requires.
                string pending = Path.Combine(localRoot, ".pending-" + Guid.NewGuid().ToString("N").Substring(0, 16));
                Directory.CreateDirectory(pending);
                try
                {
                    string archive = Path.Combine(pending, "download.zip");
                    string staging = Path.Combine(pending, "game");
                    Download(package, archive, progress, cancellation);
                    progress("Installing verified update", -1);
                    using (FileStream file = File.OpenRead(archive))
                    {
                        Extract(file, staging, cancellation);
                    }
                    if (!Complete(staging, kind))
                    {
                        throw new InvalidDataException("The signed release is missing required game files.");
                    }
                    // The marker is written only after Complete passes, and Installed relies on it
                    // to tell a finished folder from a partial one.
                    File.WriteAllText(Path.Combine(staging, ".release-sha256"), package.sha256);
                    cancellation.ThrowIfCancellationRequested();
                    // A folder already at destination has failed Installed; it is moved aside
                    // under a random .incomplete- name so staging can take its place.
                    if (Directory.Exists(destination))
                    {
                        Directory.Move(destination, Path.Combine(releases, ".incomplete-" + Guid.NewGuid().ToString("N")));
                    }
                    Directory.Move(staging, destination);
                }
                finally
                {
                    // Removes the archive and any leftover staging folder, whether the install
                    // succeeded or threw.
                    Directory.Delete(pending, true);
                }
            }

            string state = State(kind);
            // If the state file already records this version, it is left untouched.
            if (current != null && current.version == offered.version && File.Exists(state)) return destination;

            // The raw manifest goes to a separate file first and then replaces state, so a failed
            // write does not leave state half written.
            string staged = state + ".pending";
            File.WriteAllBytes(staged, raw);
            if (File.Exists(state))
            {
                File.Replace(staged, state, null);
            }
            else
            {
                File.Move(staged, state);
            }
            return destination;
        }
    }
}
