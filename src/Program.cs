/*
 * Runs a Windows Forms launcher that finds or unpacks a game client and starts it, either
 * connected to a server or in a solo session. The constructor builds the window, and the Shown
 * event starts CheckForUpdates, which records the best client folder in clientRoot. Join then
 * resolves the server address off the UI thread, uses clientRoot, CachedClient or the embedded
 * package in that order, starts the game and closes the launcher once a game window appears. The
 * starting and checking flags keep the update check and the launch from overlapping, and Busy
 * locks the controls while either one runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class EelwickLauncher : Form
{
    private const int DefaultPort = 2457;
    private const string Game = "MMOTestbox.GameLauncher.exe";
    private readonly TextBox address;
    private readonly Button join;
    private readonly Button solo;
    private readonly Button check;
    private readonly Label status;
    private readonly ProgressBar progress;
    private readonly PictureBox banner;
    /// <summary>
    /// Stays null unless both update resources are embedded; CheckForUpdates and the update button
    /// depend on that.
    /// </summary>
    private readonly ReleaseChannel channel;
    private readonly CancellationTokenSource closing = new CancellationTokenSource();
    private readonly string localData;
    /// <summary>
    /// Folder of the client to launch, set by CheckForUpdates; null means no client has been found
    /// yet.
    /// </summary>
    private string clientRoot;
    /// <summary>
    /// True while a game launch is in progress; FormClosing refuses to close the window while it is
    /// set.
    /// </summary>
    private bool starting;
    private bool checking;

    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new EelwickLauncher());
    }

    private EelwickLauncher()
    {
        Text = "The Longwater";
        localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var origin = EmbeddedText("Eelwick.UpdateOrigin");
        var signingKey = EmbeddedText("Eelwick.UpdatePublicKey");
        // The release channel is created only when both the origin and the signing key resources
        // are present and non-empty.
        if (!string.IsNullOrEmpty(origin) && !string.IsNullOrEmpty(signingKey))
        {
            // Adds TLS 1.2 to the protocols allowed for outgoing web requests, without removing
            // any already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            channel = new ReleaseChannel(new Uri(origin), signingKey, Path.Combine(localData, "EelwickPlaytest", "channel"), false);
        }

        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = false;
        ClientSize = new Size(456, 413);
        AutoScaleMode = AutoScaleMode.Dpi;
        // Fixes the smallest window size at the 456x413 client area set just above.
        MinimumSize = SizeFromClientSize(ClientSize);
        Font = new Font("Segoe UI", 10F);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        banner = new PictureBox();
        banner.SetBounds(0, 0, 456, 190);
        banner.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        banner.SizeMode = PictureBoxSizeMode.Zoom;
        banner.BackColor = Color.FromArgb(16, 23, 25);
        banner.AccessibleName = "T0AD3DE by Example Games";
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Eelwick.StudioSplash"))
        using (var image = Image.FromStream(stream))
        {
            // The image is copied into a new Bitmap because an image read from a stream needs that
            // stream to stay open, and this one is disposed when the using block ends.
            banner.Image = new Bitmap(image);
        }

        var label = new Label { Text = "&Server address", Left = 20, Top = 206, AutoSize = true };
        label.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        address = new TextBox();
        address.SetBounds(20, 233, 312, 28);
        address.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        address.Text = "play.game-host.example:" + DefaultPort;
        label.TabIndex = 0;
        address.TabIndex = 1;
        address.AccessibleName = "Server address";
        join = new Button { Text = "&Join" };
        join.SetBounds(343, 227, 92, 38);
        join.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        join.TabIndex = 2;
        join.Click += async (sender, args) => await Join(false);
        AcceptButton = join;
        solo = new Button { Text = "Play &solo" };
        solo.AccessibleDescription = "Start the same world at Eelwick with a separate local save";
        solo.SetBounds(20, 272, 176, 38);
        solo.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        solo.TabIndex = 3;
        solo.Click += async (sender, args) => await Join(true);
        check = new Button { Text = "Check for &updates" };
        check.SetBounds(208, 272, 170, 38);
        check.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        check.TabIndex = 4;
        // With no release channel the button is hidden, and CheckForUpdates would return at once
        // anyway.
        check.Visible = channel != null;
        check.Click += async (sender, args) => await CheckForUpdates();
        status = new Label();
        status.SetBounds(20, 320, 415, 57);
        status.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        status.AccessibleName = "Launcher status";
        status.Text = "Start in Eelwick and explore Longwater together or solo.";
        progress = new ProgressBar();
        progress.SetBounds(20, 381, 415, 12);
        progress.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        progress.Style = ProgressBarStyle.Marquee;
        progress.Visible = false;
        Controls.AddRange(new Control[] { banner, label, address, join, solo, check, status, progress });
        // Cancels any update still running through the closing token, then frees the banner
        // bitmap.
        FormClosed += (sender, args) =>
        {
            closing.Cancel();
            banner.Image.Dispose();
        };
        Shown += async (sender, args) =>
        {
            address.Select();
            address.SelectAll();
            // Puts focus and a full selection in the address box first, so the user can type over
            // the default while the check runs.
            await CheckForUpdates();
        };
        FormClosing += (sender, args) => { if (starting) args.Cancel = true; };
    }

    private static string EmbeddedText(string name)
    {
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        {
            if (stream == null) return null;
            // Trimming removes surrounding whitespace and newlines from the resource text.
            using (var reader = new StreamReader(stream)) return reader.ReadToEnd().Trim();
        }
    }

    private void Busy(bool busy)
    {
        address.Enabled = join.Enabled = solo.Enabled = check.Enabled = !busy;
        progress.Visible = busy;
        // When work finishes, the final status text is copied into the label's accessible
        // description.
        if (!busy) status.AccessibleDescription = status.Text;
    }

    /// <summary>
    /// A negative percent means the amount of progress is unknown: ("Checking", -1) shows
    /// "Checking…" with a marquee bar, while ("Downloading", 40) shows "Downloading   40%" with the
    /// bar at 40.
    /// </summary>
    private void ShowProgress(Tuple<string, int> entry)
    {
        if (IsDisposed) return;
        status.Text = entry.Item1 + (entry.Item2 < 0 ? "…" : "   " + entry.Item2 + "%");
        progress.Style = entry.Item2 < 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
        if (entry.Item2 >= 0) progress.Value = entry.Item2;
    }

    private async Task<string> FetchClient()
    {
        // Progress is created on the UI thread, so ShowProgress runs there even though reports
        // come from the worker thread.
        var updates = new Progress<Tuple<string, int>>(ShowProgress);
        // The channel update runs on the thread pool and is cancelled through the closing token
        // when the form closes.
        return await Task.Run(delegate { return channel.Update("client", delegate(string message, int percent) { ((IProgress<Tuple<string, int>>)updates).Report(Tuple.Create(message, percent)); }, closing.Token); });
    }

    /// <summary>
    /// Checks the executable's own folder first, then its Eelwick-Client-Windows subfolder, and
    /// only then the channel cache; it returns null if none is complete and there is no channel.
    /// </summary>
    private string CachedClient()
    {
        var beside = AppDomain.CurrentDomain.BaseDirectory;
        if (ReleaseChannel.Complete(beside, "client")) return beside;
        var extracted = Path.Combine(beside, "Eelwick-Client-Windows");
        if (ReleaseChannel.Complete(extracted, "client")) return extracted;
        return channel == null ? null : channel.Cached("client");
    }

    private async Task CheckForUpdates()
    {
        if (channel == null || starting || checking) return;
        checking = true;
        Busy(true);
        try
        {
            // The cached client is recorded before fetching, so that if the update fails the catch
            // block can still report an installed build.
            clientRoot = CachedClient();
            var updated = await FetchClient();
            // A null result from the fetch keeps the cached folder.
            if (updated != null) clientRoot = updated;
            if (!IsDisposed) status.Text = clientRoot == null ? "No Eelwick installation found." : "Eelwick is up to date and ready to join.";
        }
        catch (Exception error)
        {
            if (!IsDisposed) status.Text = clientRoot == null ? "Update unavailable. Use Check for updates when the site is back. " + error.Message : "Update unavailable. Your installed build is ready to use.";
        }
        finally
        {
            checking = false;
            if (!IsDisposed) Busy(false);
        }
    }

    private static string ResolveAddress(string text)
    {
        // "host:2457" splits into two parts, and a plain "host" keeps DefaultPort; an IPv6 literal
        // splits into more than two parts and is rejected.
        var parts = text.Trim().Split(':');
        int port = DefaultPort;
        // NumberStyles.None rejects signs and spaces, so "+80" and "-1" fail, and 0 is outside the
        // allowed range.
        if (parts.Length > 2 || (parts.Length == 2 && (!int.TryParse(parts[1], NumberStyles.None, null, out port) || port < 1 || port > 65535)))
            throw new FormatException("Enter an IPv4 address or hostname, optionally followed by a port from 1 to 65535.");
        var host = parts[0].Trim();
        if (host.Length == 0 || Uri.CheckHostName(host) == UriHostNameType.Unknown)
            throw new FormatException("Enter the server's hostname or IPv4 address.");
        // The DNS lookup blocks, which is why Join calls this through Task.Run; only the first
        // IPv4 address is used.
        var ip = Dns.GetHostAddresses(host).FirstOrDefault(delegate(IPAddress address) { return address.AddressFamily == AddressFamily.InterNetwork; });
        if (ip == null) throw new FormatException("The server name has no IPv4 address.");
        return ip + ":" + port;
    }

    private string PrepareLocalGame()
    {
        return PrepareGame(localData);
    }

    private static string PrepareGame(string localData)
    {
        var assembly = Assembly.GetExecutingAssembly();
        using (var package = assembly.GetManifestResourceStream("Eelwick.Client.zip"))
        {
            // With no embedded package the executable's own folder is returned, and Join then
            // checks whether the game is there.
            if (package == null) return Path.GetDirectoryName(assembly.Location);
            string buildId;
            using (var reader = new StreamReader(assembly.GetManifestResourceStream("Eelwick.BuildId"))) buildId = reader.ReadToEnd().Trim();
            var builds = Path.Combine(localData, "EelwickPlaytest", "builds");
            var destination = Path.Combine(builds, buildId);
            // Each build id gets its own folder, so a build already unpacked is reused without
            // extracting again.
            if (File.Exists(Path.Combine(destination, Game))) return destination;
            Directory.CreateDirectory(builds);
            // Extraction goes to a uniquely named temporary folder and is moved into place only
            // once complete, so the destination never holds a partial client.
            var temporary = Path.Combine(builds, ".extract-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temporary);
            try
            {
                using (var archive = new ZipArchive(package, ZipArchiveMode.Read)) archive.ExtractToDirectory(temporary);
                if (!File.Exists(Path.Combine(temporary, Game))) throw new InvalidDataException("The embedded game is incomplete.");
                try { Directory.Move(temporary, destination); }
                catch (IOException) { if (!File.Exists(Path.Combine(destination, Game))) throw; }
                return destination;
            }
            finally { if (Directory.Exists(temporary)) Directory.Delete(temporary, true); }
        }
    }

    private static string PathArgument(string path)
    {
        // Trailing backslashes are doubled so they do not escape the closing quote: "C:\dir\" has
        // one trailing backslash and becomes "C:\dir\\" inside quotes.
        return "\"" + path.TrimEnd('\\') + new string('\\', 2 * (path.Length - path.TrimEnd('\\').Length)) + "\"";
    }

    private async Task Join(bool local)
    {
        // Ignored while an update check or another launch is running.
        if (starting || checking) return;
        starting = true;
        Busy(true);
        Form loading = null;
        try
        {
            string target = null;
            status.Text = local ? "Starting a solo session…" : "Looking up the server…";
            if (!local)
            {
                var input = address.Text;
                target = await Task.Run(delegate { return ResolveAddress(input); });
            }
            status.Text = "Preparing Eelwick. The first launch unpacks the game files.";
            loading = new Form { Text = "Starting Eelwick", FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(720, 300), BackgroundImage = banner.Image, BackgroundImageLayout = ImageLayout.Stretch, ShowInTaskbar = false, ControlBox = false, Icon = Icon };
            loading.Show(this);
            // An updated or cached client is preferred, and the embedded package is unpacked only
            // when neither exists.
            var root = clientRoot ?? CachedClient();
            if (root == null) root = await Task.Run(new Func<string>(PrepareLocalGame));
            var executable = Path.Combine(root, Game);
            if (!File.Exists(executable)) throw new FileNotFoundException("Extract the full client package before starting the game.", executable);
            // Solo and server sessions use separate profile folders, so their saves stay apart.
            var localProfile = Path.Combine(localData, "EelwickPlaytest", "v1", local ? "solo-Wayfarer" : "client-Wayfarer");
            Directory.CreateDirectory(localProfile);
            // Solo sessions get extra settings and commands to start solo and load the level;
            // server sessions instead get +connect followed by the resolved "ip:port".
            string arguments = "--engine-path " + PathArgument(root) + " --project-path " + PathArgument(root) + " --project-user-path " + PathArgument(localProfile) + " --bg_ConnectToAssetProcessor false --r_resizable=true --r_fullscreen=false --regset=/O3DE/MMOTestbox/EelwickTownPlan=true --regset=/O3DE/MMOTestbox/Profile=Wayfarer --regset=/O3DE/Autoexec/ConsoleCommands/log_EnableRemoteConsole=0 --regset=/Amazon/AzCore/Bootstrap/assets=pc --regset=/O3DE/Autoexec/ConsoleCommands/r_width=1280 --regset=/O3DE/Autoexec/ConsoleCommands/r_height=720" + (local ? " --regset=/O3DE/MMOTestbox/Solo=true +mmo_testbox start_solo +LoadLevel eelwicktownplan" : " +connect " + target);
            var startInfo = new ProcessStartInfo(executable, arguments) { WorkingDirectory = root, UseShellExecute = false };
            using (var process = Process.Start(startInfo))
            {
                status.Text = "Starting Eelwick…";
                var started = Stopwatch.StartNew();
                // Polls every 125 ms for up to 18 seconds, stopping early when the game opens a
                // main window or exits.
                while (started.ElapsedMilliseconds < 18000 && !process.HasExited)
                {
                    process.Refresh();
                    if (process.MainWindowHandle != IntPtr.Zero) break;
                    await Task.Delay(125);
                }
                // Only a nonzero exit during startup counts as failure; a clean exit or a timeout
                // still closes the launcher.
                if (process.HasExited && process.ExitCode != 0) throw new InvalidOperationException("The game exited during startup. Its logs are in " + Path.Combine(localProfile, "log"));
            }
            // Cleared before Close, because the FormClosing handler cancels the close while
            // starting is set.
            starting = false;
            Close();
        }
        catch (Exception error) { starting = false; status.Text = error.Message; Busy(false); address.Focus(); }
        finally { if (loading != null) loading.Dispose(); }
    }
}
