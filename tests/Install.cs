using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

// The launcher's tests start real processes on fixed ports (the game's server, the database),
// so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Install folders laid out by stubs/install, the launcher started from them by stubs/start, and
// releases served on 127.0.0.1 by a plain static file server.
internal static class Install
{
    private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));

    public static string Folder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "mmu-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string Make(int updatePort = 1)
    {
        string dir = Folder();
        Run(Path.Combine(Stubs, "install"), updatePort, dir, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MMU Frontier.exe"));
        return dir;
    }

    public static int Start(string dir, params string[] switches)
    {
        return Run(Path.Combine(Stubs, "start"), 0, new[] { dir }.Concat(switches).ToArray());
    }

    private static int Run(string script, int updatePort, params string[] args)
    {
        var p = new ProcessStartInfo("bash", string.Join(" ", new[] { script }.Concat(args).Select(a => "\"" + a + "\""))) { UseShellExecute = false };
        p.EnvironmentVariables["UPDATE_PORT"] = updatePort.ToString();
        using (var run = Process.Start(p))
        {
            Assert.True(run.WaitForExit(180000), script + " did not end");
            return run.ExitCode;
        }
    }

    public static string Log(string dir, string name)
    {
        string file = Path.Combine(dir, "data", "logs", name + ".log");
        return File.Exists(file) ? File.ReadAllText(file) : "";
    }

    public static bool Listening(int port)
    {
        try
        {
            using (new TcpClient("127.0.0.1", port)) return true;
        }
        catch (SocketException) { return false; }
    }

    // serves the folder on a free port of 127.0.0.1 until the process is killed
    public static Process Serve(string folder, out int port)
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var p = new ProcessStartInfo("python3", "-m http.server " + port + " --bind 127.0.0.1 --directory \"" + folder + "\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        var server = Process.Start(p);
        server.BeginOutputReadLine();
        server.BeginErrorReadLine();
        for (int i = 0; i < 100 && !Listening(port); i++) System.Threading.Thread.Sleep(100);
        return server;
    }
}
