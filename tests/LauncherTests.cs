/*
 * Drives the launcher window end to end: a test may first copy the built client next to the test
 * binaries, then Run builds the form, types an address, clicks a button and pumps messages until
 * the form closes itself or gives control back. The outcome is read from private controls through
 * reflection and from command-line.txt, which the client writes into the profile folder it was
 * given. Each instance points XDG_DATA_HOME at a fresh temporary folder, so profiles land under
 * data/EelwickPlaytest/v1, and Dispose deletes both that folder and the copied client.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// Opens the real window as Main does, under Xvfb, with LocalApplicationData (Mono reads
// XDG_DATA_HOME) in a temporary folder.
public sealed class LauncherTests : IDisposable
{
    private readonly string data = Path.Combine(Path.GetTempPath(), "eelwick-" + Guid.NewGuid().ToString("N"));
    private readonly string client = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Eelwick-Client-Windows");
    /// <summary>
    /// Set only by the timer when join is enabled again; false after Run means the form closed
    /// itself or the 30-second limit was hit.
    /// </summary>
    private bool reopened;

    public LauncherTests()
    {
        // Set before any form is built, so the profile folders that Started and the v1 check read
        // resolve under data.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
    }

    public void Dispose()
    {
        // Removing the client keeps the next test free of it;
        // JoinWithNoClientAsksForTheClientPackage depends on its absence.
        if (Directory.Exists(client)) Directory.Delete(client, true);
        if (Directory.Exists(data)) Directory.Delete(data, true);
    }

    private static T Field<T>(EelwickLauncher form, string name)
    {
        // GetField returns null for a wrong name, so a misspelt control name fails here with a
        // NullReferenceException.
        return (T)typeof(EelwickLauncher).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    // Lays the stand-in client in the subfolder where the launcher looks for an extracted client.
    private void LayClient()
    {
        // Climbs four folders from the test output folder to reach the client built under
        // stubs/game/bin/client.
        var stub = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/game/bin/client"));
        foreach (var file in Directory.GetFiles(stub, "*", SearchOption.AllDirectories))
        {
            // Dropping stub.Length + 1 characters removes the root and its separator, so
            // stub/x/a.dll lands at client/x/a.dll; File.Copy throws if the file is already there.
            var target = Path.Combine(client, file.Substring(stub.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
    }

    // Types the address, clicks the button, and pumps the window until it closes itself or the
    // click has ended with the buttons enabled again (then it is closed here and reopened is set).
    private EelwickLauncher Run(string text, string button)
    {
        // Passing true lets Activator use the constructor even if it is not public.
        var form = (EelwickLauncher)Activator.CreateInstance(typeof(EelwickLauncher), true);
        var timer = new Timer { Interval = 100 };
        var clock = Stopwatch.StartNew();
        // Shown fires inside the message loop, so the click handler runs on the UI thread as it
        // would for a user.
        form.Shown += delegate
        {
            Field<TextBox>(form, "address").Text = text;
            Field<Button>(form, button).PerformClick();
            timer.Start();
        };
        timer.Tick += delegate
        {
            // After 30 s the loop ends without closing the form, so IsDisposed stays false and the
            // join test fails rather than hanging.
            if (clock.ElapsedMilliseconds > 30000) Application.ExitThread();
            else if (Field<Button>(form, "join").Enabled) { reopened = true; form.Close(); }
        };
        Application.Run(form);
        timer.Dispose();
        return form;
    }

    private string[] Started(string profile)
    {
        return File.ReadAllLines(Path.Combine(data, "EelwickPlaytest", "v1", profile, "log", "command-line.txt"));
    }

    [Fact]
    public void JoinStartsTheClientConnectedToTheServerAndCloses()
    {
        LayClient();
        var form = Run("localhost:2458", "join");
        Assert.False(reopened);
        Assert.True(form.IsDisposed);
        var arguments = Started("client-Wayfarer");
        Assert.Equal(new[] { "+connect", "127.0.0.1:2458" }, arguments.Skip(arguments.Length - 2));
        Assert.Equal(Path.Combine(data, "EelwickPlaytest", "v1", "client-Wayfarer"), arguments[Array.IndexOf(arguments, "--project-user-path") + 1]);
    }

    [Fact]
    public void PlaySoloStartsTheClientWithTheSoloProfile()
    {
        LayClient();
        var form = Run("", "solo");
        Assert.True(form.IsDisposed);
        var arguments = Started("solo-Wayfarer");
        Assert.Equal(new[] { "+mmo_testbox", "start_solo", "+LoadLevel", "eelwicktownplan" }, arguments.Skip(arguments.Length - 4));
    }

    [Theory]
    [InlineData("", "Enter the server's hostname or IPv4 address.")]
    [InlineData("localhost:1:2", "Enter an IPv4 address or hostname, optionally followed by a port from 1 to 65535.")]
    [InlineData("localhost:65536", "Enter an IPv4 address or hostname, optionally followed by a port from 1 to 65535.")]
    public void AWrongAddressStartsNothing(string text, string message)
    {
        LayClient();
        var form = Run(text, "join");
        Assert.True(reopened);
        Assert.Equal(message, Field<Label>(form, "status").Text);
        // A refused address must not create any profile folder.
        Assert.False(Directory.Exists(Path.Combine(data, "EelwickPlaytest", "v1")));
    }

    [Fact]
    public void JoinWithNoClientAsksForTheClientPackage()
    {
        var form = Run("localhost", "join");
        Assert.True(reopened);
        Assert.Equal("Extract the full client package before starting the game.", Field<Label>(form, "status").Text);
    }
}
