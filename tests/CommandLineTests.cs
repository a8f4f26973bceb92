/*
 * Drives the built setup program end to end through Mono with its switches: /S, /port=, /test,
 * /pw= and /uninstall. Each test starts from a clean Sandbox and checks the exit code and what the
 * run left behind: the YAML configuration under DataDir, the service state reported by sc, the
 * files under State, the uninstall registry values and the installed files. The exit codes seen
 * here are 0 for success, 1 when the service cannot be registered and 2 when the chosen port is
 * held.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace XwebmonSetupRust.Tests;

public class CommandLineTests : Sandbox
{
    [Fact]
    public void SilentInstallLeavesServiceFirewallEntryAndFiles()
    {
        int port = FreePort();
        Assert.Equal(0, Setup($"/S /port={port} /test"));
        string config = File.ReadAllText(Config);
        Assert.Contains($"\n  port: {port}\n", config);
        // With no /pw, setup generates a 16-character password from letters and the digits 2 to 9.
        Assert.Matches("\n  password: \"[A-Za-z2-9]{16}\"\n", config);
        Assert.Contains("\ntest_mode: true\n", config);
        Run("stat", "-c %a " + DataDir, out var mode);
        Assert.Equal("700", mode.Trim());
        Assert.Contains("RUNNING", Sc("query xwebmon"));
        // Besides running, the service is expected to have a restart-on-failure action of 5000 ms
        // with a one-day reset, as recorded in its state file.
        Assert.Contains("failure reset= 86400 actions= restart/5000", File.ReadAllText(State("services/xwebmon")));
        Assert.Matches($"^name=xwebmon web\t.*localport={port}\t", File.ReadAllText(State("firewall")));
        string copy = Path.Combine(InstallDir, "xwebmon-setup.exe");
        Assert.Equal("1.4.0", Value("DisplayVersion"));
        Assert.Equal(InstallDir, Value("InstallLocation"));
        Assert.Equal($"\"{copy}\" /uninstall", Value("UninstallString"));
        Assert.Equal($"\"{copy}\" /uninstall /S", Value("QuietUninstallString"));
        foreach (var v in new[] { "DisplayName", "Publisher", "NoModify", "NoRepair" }) Assert.NotEmpty(Value(v));
        foreach (var f in new[] { "xwebmon.exe", "docs/xwebmon_Manual_EL.pdf", "docs/xwebmon_Install_Windows_EL.pdf" })
            Assert.True(File.Exists(Path.Combine(InstallDir, f)), f);
        Assert.Contains($"URL=http://localhost:{port}/", File.ReadAllText(Path.Combine(InstallDir, "Πίνακας xwebmon.url")));
    }

    [Fact]
    public void UpdateKeepsPasswordAndRewritesPortAndTestMode()
    {
        int first = FreePort(), second = first + 1;
        Assert.Equal(0, Setup($"/S /port={first} '/pw=k\"e\\pt'"));
        // On update, /pw=ignored has no effect: the password from the first install stays, while
        // the port and test mode follow the new switches.
        Assert.Equal(0, Setup($"/S /port={second} /pw=ignored /test"));
        string config = File.ReadAllText(Config);
        Assert.Contains("\n  password: \"k\\\"e\\\\pt\"\n", config); // as YAML reads k"e\pt
        Assert.Contains($"\nweb:\n  bind: 0.0.0.0\n  port: {second}\n", config);
        Assert.Contains("\ntest_mode: true\n", config);
        Assert.Contains("RUNNING", Sc("query xwebmon"));
        // Deleting the port line tests the update's other path. The missing key is written at the
        // start of the web section, ahead of bind, and test_mode turns false because /test is
        // absent.
        File.WriteAllText(Config, config.Replace($"  port: {second}\n", ""));
        Assert.Equal(0, Setup($"/S /port={first}"));
        config = File.ReadAllText(Config);
        Assert.Contains($"\nweb:\n  port: {first}\n  bind: 0.0.0.0\n", config);
        Assert.Contains("\ntest_mode: false\n", config);
    }

    [Fact]
    public void HeldPortRefusedUnlessTheInstalledServiceNamesIt()
    {
        var held = new TcpListener(IPAddress.Any, 8080);
        held.Start();
        try
        {
            // The fallback port 8080 is held by the listener, so setup refuses with 2 before
            // creating DataDir or InstallDir.
            Assert.Equal(2, Setup("/S /port=abc")); // a bad value keeps the default port
            Assert.False(Directory.Exists(DataDir));
            Assert.False(Directory.Exists(InstallDir));
            held.Stop();
            Assert.Equal(0, Setup("/S"));
            held.Start();
            // The installed configuration now names 8080, so the same held port is accepted for
            // the update.
            Assert.Equal(0, Setup("/S /port=8080"));
        }
        finally { held.Stop(); }
    }

    [Fact]
    public void FailedServiceRegistrationExitsOne()
    {
        Sc("create xwebmon binPath= elsewhere start= auto"); // left by another install
        Assert.Equal(1, Setup($"/S /port={FreePort()}"));
        Assert.False(Directory.Exists(UninstallKey));
    }

    [Fact]
    public void SilentUninstallRemovesWhatTheInstallMade()
    {
        Assert.Equal(0, Setup($"/S /port={FreePort()}"));
        Assert.Equal(0, Setup("/uninstall /S"));
        Assert.Contains("FAILED 1060", Sc("query xwebmon"));
        Assert.DoesNotContain("xwebmon web", File.ReadAllText(State("firewall")));
        Assert.False(Directory.Exists(UninstallKey));
        Assert.False(Directory.Exists(InstallDir));
    }

    [Fact]
    public void InstalledCopyRunsTheQuietUninstallString()
    {
        Assert.Equal(0, Setup($"/S /port={FreePort()}"));
        var command = Regex.Match(Value("QuietUninstallString"), "^\"(.+)\" (.+)$");
        Assert.Equal(0, Run("mono", $"\"{command.Groups[1].Value}\" {command.Groups[2].Value}", out _));
        Assert.False(Directory.Exists(UninstallKey));
    }
}
