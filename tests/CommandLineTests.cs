using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace XwebmonSetupRust.Tests;

public class CommandLineTests : System.IDisposable
{
    readonly Sandbox box = new();
    public void Dispose() => box.Dispose();

    [Fact]
    public void SilentInstallLeavesServiceFirewallEntryAndFiles()
    {
        int port = Sandbox.FreePort();
        Assert.Equal(0, box.Setup($"/S /port={port} /test"));
        string config = File.ReadAllText(Sandbox.Config);
        Assert.Contains($"\n  port: {port}\n", config);
        Assert.Matches("\n  password: \"[A-Za-z2-9]{16}\"\n", config);
        Assert.Contains("\ntest_mode: true\n", config);
        box.Run("stat", "-c %a " + Sandbox.DataDir, out var mode);
        Assert.Equal("700", mode.Trim());
        Assert.Contains("RUNNING", box.Sc("query xwebmon"));
        Assert.Contains("failure reset= 86400 actions= restart/5000", File.ReadAllText(box.State("services/xwebmon")));
        Assert.Matches($"^name=xwebmon web\t.*localport={port}\t", File.ReadAllText(box.State("firewall")));
        string copy = Path.Combine(box.InstallDir, "xwebmon-setup.exe");
        Assert.Equal("1.4.0", box.Value("DisplayVersion"));
        Assert.Equal(box.InstallDir, box.Value("InstallLocation"));
        Assert.Equal($"\"{copy}\" /uninstall", box.Value("UninstallString"));
        Assert.Equal($"\"{copy}\" /uninstall /S", box.Value("QuietUninstallString"));
        foreach (var v in new[] { "DisplayName", "Publisher", "NoModify", "NoRepair" }) Assert.NotEmpty(box.Value(v));
        foreach (var f in new[] { "xwebmon.exe", "docs/xwebmon_Manual_EL.pdf", "docs/xwebmon_Install_Windows_EL.pdf" })
            Assert.True(File.Exists(Path.Combine(box.InstallDir, f)), f);
        Assert.Contains($"URL=http://localhost:{port}/", File.ReadAllText(Path.Combine(box.InstallDir, "Πίνακας xwebmon.url")));
        Assert.Equal(File.ReadAllBytes(Path.Combine(Sandbox.Here, "xwebmon-setup.exe")), File.ReadAllBytes(copy));
    }

    [Fact]
    public void UpdateKeepsPasswordAndRewritesPortAndTestMode()
    {
        int first = Sandbox.FreePort(), second = first == 65535 ? 65534 : first + 1;
        Assert.Equal(0, box.Setup($"/S /port={first} /pw=kept"));
        Assert.Equal(0, box.Setup($"/S /port={second} /pw=ignored /test"));
        string config = File.ReadAllText(Sandbox.Config);
        Assert.Contains("\n  password: \"kept\"\n", config);
        Assert.Contains($"\nweb:\n  bind: 0.0.0.0\n  port: {second}\n", config);
        Assert.Contains("\ntest_mode: true\n", config);
        Assert.Contains("RUNNING", box.Sc("query xwebmon"));
        File.WriteAllText(Sandbox.Config, config.Replace($"  port: {second}\n", ""));
        Assert.Equal(0, box.Setup($"/S /port={first}"));
        config = File.ReadAllText(Sandbox.Config);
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
            Assert.Equal(2, box.Setup("/S /port=abc")); // a bad value keeps the default port
            Assert.False(Directory.Exists(Sandbox.DataDir));
            Assert.False(Directory.Exists(box.InstallDir));
            held.Stop();
            Assert.Equal(0, box.Setup("/S"));
            held.Start();
            Assert.Equal(0, box.Setup("/S /port=8080"));
        }
        finally { held.Stop(); }
    }

    [Fact]
    public void FailedServiceRegistrationExitsOne()
    {
        box.Sc("create xwebmon binPath= elsewhere start= auto"); // left by another install
        Assert.Equal(1, box.Setup($"/S /port={Sandbox.FreePort()}"));
        Assert.False(Directory.Exists(box.UninstallKey));
    }

    [Fact]
    public void SilentUninstallRemovesWhatTheInstallMade()
    {
        Assert.Equal(0, box.Setup($"/S /port={Sandbox.FreePort()}"));
        Assert.Equal(0, box.Setup("/uninstall /S"));
        Assert.Contains("FAILED 1060", box.Sc("query xwebmon"));
        Assert.DoesNotContain("xwebmon web", File.ReadAllText(box.State("firewall")));
        Assert.False(Directory.Exists(box.UninstallKey));
        Assert.False(Directory.Exists(box.InstallDir));
    }

    [Fact]
    public void InstalledCopyRunsTheQuietUninstallString()
    {
        Assert.Equal(0, box.Setup($"/S /port={Sandbox.FreePort()}"));
        var command = Regex.Match(box.Value("QuietUninstallString"), "^\"(.+)\" (.+)$");
        Assert.Equal(0, box.Run("mono", $"\"{command.Groups[1].Value}\" {command.Groups[2].Value}", out _));
        Assert.False(Directory.Exists(box.UninstallKey));
    }
}
