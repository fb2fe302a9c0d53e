using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

/// <summary>Runs the built start as a user does: a child process in its own folder, fed a command script.</summary>
static class Start
{
    public const string Buy = "look 3 1.6 3\ntap f4\nclick Fishing Stool\nwait 0.2\n";
    public const string Deploy = Buy + "look 0 0 3\nhold e 1\n";

    public static string NewFolder() => Directory.CreateTempSubdirectory("chairs").FullName;
    public static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port; }
    public static Process Launch(string folder, string args) => Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "example.dll")}\" {args}")
        { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false });

    public static string Run(string script, string folder = null)
    {
        using Process p = Launch(folder ?? NewFolder(), "host --port " + FreePort());
        p.StandardInput.Write(script + "\nquit\n"); p.StandardInput.Close();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }
    /// <summary>The lines of the output that start with the prefix, in order.</summary>
    public static string[] Lines(string output, string prefix) => output.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.StartsWith(prefix)).ToArray();
}
