/*
 * Gives each test its own world: a fresh Root folder under the temp path holds the work folder,
 * the state files and the Mono registry, and PATH puts the programs in StubsBin first. Env sets
 * these variables either on this process, through Enter, or on each child started by Run, so setup
 * and sc see the same sandbox. DataDir is a fixed absolute path shared by every test, which is why
 * parallel runs are disabled and the constructor wipes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XwebmonSetupRust.Tests;

// The base of the test classes: each test gets its own stand-in state, registry and working folder,
// on a machine without /usr/share/xwebmon.
public class Sandbox : IDisposable
{
    public static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string StubsBin = Path.GetFullPath(Path.Combine(Here, "../../../../stubs/bin"));
    public const string DataDir = "/usr/share/xwebmon", Config = DataDir + "/config.yaml";
    /// <summary>
    /// Each instance gets a new Guid, and xUnit builds a new instance for each test, so no two
    /// tests share Root.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "xwebmon-test-" + Guid.NewGuid().ToString("N"));
    public string Work => Path.Combine(Root, "work");
    public string InstallDir => Path.Combine(Work, "xwebmon");
    public string State(string name) => Path.Combine(Root, "state", name);
    public string UninstallKey => Path.Combine(Root, "reg/LocalMachine/software/microsoft/windows/currentversion/uninstall/xwebmon");

    public Sandbox()
    {
        if (Directory.Exists(DataDir)) Directory.Delete(DataDir, true);
        Directory.CreateDirectory(Work);
    }

    /// <summary>
    /// Only Root is removed; DataDir is left for the next constructor to wipe.
    /// </summary>
    public void Dispose() => Directory.Delete(Root, true);

    // Makes this test process itself run as the setup does here, for the window's test.
    public void Enter() { Env(Environment.SetEnvironmentVariable); Environment.CurrentDirectory = Work; }

    void Env(Action<string, string> set)
    {
        set("PATH", StubsBin + ":" + Environment.GetEnvironmentVariable("PATH"));
        set("STUBS_STATE", Path.Combine(Root, "state"));
        set("MONO_REGISTRY_PATH", Path.Combine(Root, "reg"));
    }

    public int Run(string file, string args, out string output)
    {
        var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Work };
        Env((k, v) => psi.EnvironmentVariables[k] = v);
        using var p = Process.Start(psi);
        // Both streams are read to the end before WaitForExit, and output holds stdout followed by
        // stderr.
        output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit(); return p.ExitCode;
    }

    public int Setup(string args) => Run("mono", Path.Combine(Here, "xwebmon-setup.exe") + " " + args, out _);
    /// <summary>
    /// The exit code is dropped; callers match text such as RUNNING or FAILED 1060 in the output.
    /// </summary>
    public string Sc(string args) { Run(Path.Combine(StubsBin, "sc"), args, out var o); return o; }

    // A value of the uninstall entry, from the file that Mono keeps it in.
    public string Value(string name) => WebUtility.HtmlDecode(Regex.Match(File.ReadAllText(Path.Combine(UninstallKey, "values.xml")), $"<value name=\"{name}\"\\s+type=\"\\w+\">(.*?)</value>").Groups[1].Value);

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Any, 0); l.Start();
        try { return ((IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
    }
}
