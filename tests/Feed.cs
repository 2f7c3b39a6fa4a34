using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>
/// Points LocalApplicationData and ApplicationData at temporary folders before Updater is first
/// touched, serves a temporary folder with the stand-in feed and publishes into it.
/// </summary>
public sealed class Feed : IDisposable
{
    public readonly string Repository, Folder, Home;
    private readonly Process server;

    public Feed()
    {
        Repository = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(Repository, "stubs", "feed.py"))) Repository = Path.GetDirectoryName(Repository.TrimEnd('/'));
        Home = Path.Combine(Path.GetTempPath(), "femur-tests-" + Guid.NewGuid().ToString("N"));
        Folder = Path.Combine(Home, "feed");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
        CheckRoot();
        server = Process.Start(new ProcessStartInfo("python3", "stubs/feed.py " + Folder) { WorkingDirectory = Repository, UseShellExecute = false });
        for (int attempt = 0; ; attempt++)
        {
            try { using (new TcpClient("localhost", 8443)) break; }
            catch (SocketException) { if (attempt == 100) throw; Thread.Sleep(100); }
        }
    }

    /// <summary>
    /// Kept out of the constructor: Mono may run Updater's type initializer when it compiles a
    /// method that uses it, which would be before the variables above are set.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckRoot()
    {
        if (!Updater.Root.StartsWith(Home, StringComparison.Ordinal)) throw new InvalidOperationException("Updater.Root is not in the test folder: " + Updater.Root);
    }

    public void Dispose()
    {
        server.Kill();
        server.WaitForExit();
        Directory.Delete(Home, true);
    }

    /// <summary>Runs a command in the repository and returns what it wrote to standard output.</summary>
    public byte[] Run(string file, string arguments)
    {
        var info = new ProcessStartInfo(file, arguments) { WorkingDirectory = Repository, UseShellExecute = false, RedirectStandardOutput = true };
        using (Process process = Process.Start(info))
        using (var output = new MemoryStream())
        {
            process.StandardOutput.BaseStream.CopyTo(output);
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output.ToArray();
        }
    }

    /// <summary>Removes what the launcher installed, so each test starts as a new user.</summary>
    public void Reset()
    {
        foreach (string folder in new[] { Updater.Root, Path.Combine(Home, "config", "Godot") })
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    public void Publish(long number)
    {
        Run("bash", "stubs/publish.sh " + number + " " + Folder);
    }

    /// <summary>Signs the payload with the stand-in release key and returns the two-line envelope.</summary>
    public byte[] Envelope(string payload)
    {
        string file = Path.Combine(Home, "payload");
        File.WriteAllBytes(file, Encoding.UTF8.GetBytes(payload));
        byte[] signature = Run("openssl", "dgst -sha256 -sign stubs/release-key.pem " + file);
        return Encoding.ASCII.GetBytes(Convert.ToBase64String(File.ReadAllBytes(file)) + "\n" + Convert.ToBase64String(signature) + "\n");
    }

    public void WriteManifest(long number, long size, string hash)
    {
        File.WriteAllBytes(Path.Combine(Folder, "latest.manifest"), Envelope("FEMUR-WINDOWS-X64-V1\n" + number + "\n" + size + "\n" + hash));
    }
}

[CollectionDefinition("Feed")]
public sealed class FeedCollection : ICollectionFixture<Feed> { }
