/*
 * Starts python3 with stubs/server.py in the given mode on a temporary copy of one test data
 * folder. The constructor returns only once a TCP connection to the port succeeds, and Dispose
 * stops the process and deletes the copy. Api, called after construction, sets the environment
 * variable holding the API address to this server. It also replaces the data home and stores a key
 * encrypted for the current user.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

/// <summary>
/// Runs stubs/server.py (the API or lookup stand-in) on a copy of test data, until disposed.
/// </summary>
sealed class Stand : IDisposable
{
    /// <summary>
    /// The repository root is taken as the parent of the folder holding the test assembly.
    /// </summary>
    public static readonly string Repo = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Stand).Assembly.Location), ".."));
    public const string Key = "test-key";
    /// <summary>
    /// A unique folder per instance lets a test change data files without touching the repository.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "stand-" + Guid.NewGuid().ToString("N"));
    public readonly int Port;
    readonly Process process;

    public Stand(string mode, string data, int port = 0, string ttl = "900")
    {
        Directory.CreateDirectory(Root);
        foreach (string file in Directory.GetFiles(Path.Combine(Repo, "tests", "data", data)))
            File.Copy(file, Path.Combine(Root, Path.GetFileName(file)));
        // Port 0 means pick a free one; the nickname tests pass a fixed port.
        Port = port != 0 ? port : FreePort();
        process = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" {1} --port {2} --key {3} --ttl {4} --root \"{5}\"",
            Path.Combine(Repo, "stubs", "server.py"), mode, Port, Key, ttl, Root)) { UseShellExecute = false, RedirectStandardError = true });
        // Standard error is redirected and read with an empty handler, which keeps the pipe
        // drained so the server cannot block writing to it.
        process.ErrorDataReceived += (sender, e) => { };
        process.BeginErrorReadLine();
        // Up to 100 attempts 50 ms apart, about five seconds, before giving up.
        for (int i = 0; i < 100; i++, Thread.Sleep(50))
            try { using (new TcpClient("127.0.0.1", Port)) return; } catch (SocketException) { }
        throw new TimeoutException("stand-in did not start");
    }

    public static int FreePort()
    {
        // Binding port 0 lets the system assign a free port, which is read back and released.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Points Nexon at this API stand-in with a fresh data folder, and stores the key as a user
    /// would, with DPAPI.
    /// </summary>
    public Stand Api(string key = Key)
    {
        Environment.SetEnvironmentVariable("PELRAVIA_MAPLE_API", "http://127.0.0.1:" + Port);
        if (Directory.Exists(Nexon.Home)) Directory.Delete(Nexon.Home, true);
        Directory.CreateDirectory(Nexon.Home);
        File.WriteAllBytes(Nexon.Credential, ProtectedData.Protect(Encoding.UTF8.GetBytes(key), null, DataProtectionScope.CurrentUser));
        return this;
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill();
        // Waiting for exit before deleting Root keeps the folder from being removed under a
        // running server.
        process.WaitForExit();
        Directory.Delete(Root, true);
    }
}
