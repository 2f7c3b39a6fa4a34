/*
 * Tests the launcher end to end against the shared Feed fixture. Each test publishes releases into
 * the feed, then either calls Updater directly or drives a LauncherForm by reading its private
 * fields through reflection. All tests share one Feed instance, and the constructor's Reset
 * deletes the install root and the Godot config folder, so each test starts with nothing installed
 * and no certificate on disk. Window tests go through WithForm, which shows the form and pumps
 * messages until its startup check finishes before the test body runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Putting every test in the "Feed" collection shares one fixture, so there is one feed server and
/// one temporary home, and xUnit runs these tests one after another rather than in parallel.
/// </summary>
[Collection("Feed")]
public sealed class LauncherTests
{
    private readonly Feed feed;

    public LauncherTests(Feed feed)
    {
        this.feed = feed;
        feed.Reset();
    }

    /// <summary>
    /// GetField returns null for a wrong name or binding, so a misspelt field name shows up as a
    /// NullReferenceException here and not as a failed assertion.
    /// </summary>
    private static T Field<T>(LauncherForm form, string name)
    {
        return (T)typeof(LauncherForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    /// <summary>
    /// The tests run on the form's own thread, so DoEvents is what lets queued window messages and
    /// posted continuations run; without it the condition could never change. A TimeoutException is
    /// thrown once 60 seconds have passed.
    /// </summary>
    private static void WaitFor(Func<bool> done)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed.TotalSeconds > 60) throw new TimeoutException();
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>Shows a launcher window, waits until its check on Shown is over, runs the test on it and closes it.</summary>
    private static void WithForm(Action<LauncherForm> test)
    {
        SynchronizationContext previous = SynchronizationContext.Current;
        // Continuations the form posts back go through this context and are only run by WaitFor's
        // message pumping. The previous context is restored in finally so later tests on this
        // thread are unaffected.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        try
        {
            using (var form = new LauncherForm())
            {
                form.Show();
                // Checking busy alone could pass before the check on Shown has begun, so the test
                // also waits for the state label to hold text.
                WaitFor(() => !Field<bool>(form, "busy") && State(form).Length > 0);
                test(form);
                form.Close();
            }
        }
        finally { SynchronizationContext.SetSynchronizationContext(previous); }
    }

    private static string State(LauncherForm form)
    {
        return Field<Label>(form, "state").Text;
    }

    private byte[] Der(string certificate)
    {
        // The PEM file is converted to DER because the test compares the installed certificate
        // with DER bytes.
        return feed.Run("openssl", "x509 -in " + certificate + " -outform DER");
    }

    private static string CertificatePath()
    {
        // Feed points XDG_CONFIG_HOME at its temporary home, which is where ApplicationData
        // resolves in these tests. Reset deletes the Godot folder under it.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Godot", "app_userdata", "Femur", "trusted_servers", "localhost.crt");
    }

    [Fact]
    public void WindowInstallsThePublishedRelease()
    {
        feed.Publish(3);
        WithForm(form =>
        {
            Assert.Equal("Release 3", Field<Label>(form, "version").Text);
            Assert.Equal("Up to date. Ready to play.", State(form));
            Assert.True(Field<Button>(form, "play").Enabled);
        });
    }

    [Fact]
    public void UpdateInstallsTheNewerReleaseAndPrunesTheOlder()
    {
        feed.Publish(1);
        // Release 1 is installed first so the second update has an older release to prune.
        Updater.Update(s => { }, p => { });
        feed.Publish(2);
        var progress = new List<int>();
        Release release = Updater.Update(s => { }, progress.Add);
        Assert.True(Updater.VerifyGame(release));
        Assert.Equal(2, Updater.Installed().Number);
        Assert.Equal(100, progress[progress.Count - 1]);
        Assert.False(release.CleanupPending);
        Assert.False(Directory.Exists(Path.Combine(Updater.Root, "releases", "1")));
    }

    [Fact]
    public void PlayStartsTheGameWithTheServerAndCertificate()
    {
        feed.Publish(1);
        WithForm(form =>
        {
            Field<Button>(form, "play").PerformClick();
            WaitFor(() => State(form) == "Sternum is running.");
            Process game = Field<Process>(form, "game");
            Assert.Equal("localhost", game.StartInfo.EnvironmentVariables["FEMUR_LAUNCHER_SERVER"]);
            Assert.Equal("25112", game.StartInfo.EnvironmentVariables["FEMUR_LAUNCHER_GAME_PORT"]);
            Assert.Equal("25113", game.StartInfo.EnvironmentVariables["FEMUR_LAUNCHER_ACCOUNT_PORT"]);
            Assert.Equal(Der("stubs/game-server.crt"), File.ReadAllBytes(CertificatePath()));
            WaitFor(() => State(form) == "Game closed. Check for updates before playing again.");
            Assert.Equal(0, game.ExitCode);
            Assert.False(Field<Button>(form, "play").Enabled);
        });
    }

    [Fact]
    public void ParseRefusesBadSignaturesAndFields()
    {
        string hash = new string('a', 64);
        byte[] good = feed.Envelope("FEMUR-WINDOWS-X64-V1\n1\n10\n" + hash);
        byte[] forged = (byte[])good.Clone();
        // Swapping between A and B guarantees this character of the signature line changes
        // whatever it was.
        forged[forged.Length - 3] = (byte)(forged[forged.Length - 3] == 'A' ? 'B' : 'A');
        Assert.Equal("Release signature verification failed.", Assert.Throws<InvalidDataException>(() => Updater.Parse(forged)).Message);
        // An extra line after the two signed lines must be rejected as a malformed envelope before
        // any signature check.
        Assert.Equal("Invalid signed manifest.", Assert.Throws<InvalidDataException>(() => Updater.Parse(System.Text.Encoding.ASCII.GetBytes(System.Text.Encoding.ASCII.GetString(good) + "x\n"))).Message);
        // Each payload is validly signed but breaks one field rule: wrong platform tag, a sign on
        // the number, a leading space, size zero, size above MaxGameBytes, an uppercase hash, or a
        // trailing newline.
        foreach (string payload in new[]
        {
            "FEMUR-LINUX-X64-V1\n1\n10\n" + hash,
            "FEMUR-WINDOWS-X64-V1\n+1\n10\n" + hash,
            "FEMUR-WINDOWS-X64-V1\n1\n 10\n" + hash,
            "FEMUR-WINDOWS-X64-V1\n1\n0\n" + hash,
            "FEMUR-WINDOWS-X64-V1\n1\n" + (Updater.MaxGameBytes + 1) + "\n" + hash,
            "FEMUR-WINDOWS-X64-V1\n1\n10\n" + hash.ToUpperInvariant(),
            "FEMUR-WINDOWS-X64-V1\n1\n10\n" + hash + "\n",
        })
            Assert.Equal("Invalid release metadata.", Assert.Throws<InvalidDataException>(() => Updater.Parse(feed.Envelope(payload))).Message);
    }

    [Fact]
    public void UpdateRefusesAGameWhoseHashDiffers()
    {
        feed.Publish(1);
        Updater.Update(s => { }, p => { });
        feed.Publish(2);
        // The manifest keeps the real size but has an all-zero hash, so the download completes and
        // only the hash check can fail.
        feed.WriteManifest(2, new FileInfo(Path.Combine(feed.Folder, "releases", "2", "Femur.exe")).Length, new string('0', 64));
        Assert.Equal("Game SHA-256 mismatch.", Assert.Throws<InvalidDataException>(() => Updater.Update(s => { }, p => { })).Message);
        // No partial download file may be left behind, and release 1 must stay installed.
        Assert.Empty(Directory.GetFiles(Updater.Root, "*.part", SearchOption.AllDirectories));
        Assert.Equal(1, Updater.Installed().Number);
    }

    [Fact]
    public void UpdateRefusesRollbackAndConflictingReleases()
    {
        feed.Publish(2);
        Release installed = Updater.Update(s => { }, p => { });
        // The manifests are, in order, an older number with the installed contents, the same
        // number with another hash, and the same number with another size.
        foreach (Action publish in new Action[]
        {
            () => feed.WriteManifest(1, installed.Size, installed.Hash),
            () => feed.WriteManifest(2, installed.Size, new string('0', 64)),
            () => feed.WriteManifest(2, installed.Size + 1, installed.Hash),
        })
        {
            publish();
            Assert.Equal("Release rollback or conflicting release number rejected.", Assert.Throws<InvalidDataException>(() => Updater.Update(s => { }, p => { })).Message);
        }
        Assert.Equal(installed.Envelope, Updater.Installed().Envelope);
    }

    [Fact]
    public void PlayRefusesADamagedGame()
    {
        feed.Publish(1);
        WithForm(form =>
        {
            Release ready = Field<Release>(form, "ready");
            // Appending one byte changes the file's hash, so Play must refuse to start the game.
            File.AppendAllText(Updater.GamePath(ready), "x");
            Assert.False(Updater.VerifyGame(ready));
            Field<Button>(form, "play").PerformClick();
            WaitFor(() => !Field<bool>(form, "busy"));
            Assert.Equal("Could not start: Installed game verification failed. Check updates again.", State(form));
            Assert.False(Field<Button>(form, "play").Enabled);
        });
    }

    [Fact]
    public void GameCertificateIsNeverReplaced()
    {
        Updater.InstallGameCertificate();
        string path = CertificatePath();
        DateTime written = File.GetLastWriteTimeUtc(path);
        Updater.InstallGameCertificate();
        // An unchanged write time shows that installing an identical certificate again does not
        // rewrite it.
        Assert.Equal(written, File.GetLastWriteTimeUtc(path));
        byte[] other = Der("stubs/feed.crt");
        // When a different certificate is already on disk, the install must throw and leave that
        // file as it is.
        File.WriteAllBytes(path, other);
        Assert.Equal("Existing game certificate differs. Contact the administrator.", Assert.Throws<InvalidDataException>(() => Updater.InstallGameCertificate()).Message);
        Assert.Equal(other, File.ReadAllBytes(path));
    }
}
