/*
 * Installs, reconfigures and removes a Windows service either from the command line or through
 * SetupForm: Main chooses uninstall, silent install or the GUI from its switches, and DoInstall
 * and DoUninstall do the work that the form also calls. An install copies embedded resources into
 * the program folder, then writes or patches config.yaml in the data folder and opens the firewall
 * port. It then registers the service through the extracted executable's own install-service
 * command and records an uninstall entry that points at a copy of this setup. Most external tools
 * are started through Run, and the port helpers read config.yaml back so that a reinstall can keep
 * the port the service already holds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace XwebmonSetupRust;

static class Program
{
    const string ServiceName = "xwebmon";
    const string UninstKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + ServiceName;
    public const string UserManual = "xwebmon_Manual_EL.pdf";
    public const string InstallGuide = "xwebmon_Install_Windows_EL.pdf";
    /// <summary>
    /// GetFullPath normalizes the folder so that SetupCopy can be compared against
    /// Application.ExecutablePath in DoInstall.
    /// </summary>
    static readonly string InstallDir = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "xwebmon"));
    static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "xwebmon");
    static string Exe => Path.Combine(InstallDir, "xwebmon.exe");
    static string Config => Path.Combine(DataDir, "config.yaml");
    static string SetupCopy => Path.Combine(InstallDir, "xwebmon-setup.exe");

    [STAThread]
    static int Main(string[] args)
    {
        // Switches are matched case-insensitively anywhere in args, so "/s" and "/S" both select a
        // silent run.
        bool silent = Array.Exists(args, a => a.Equals("/S", StringComparison.OrdinalIgnoreCase));
        bool uninstall = Array.Exists(args, a => a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase));
        bool test = Array.Exists(args, a => a.Equals("/test", StringComparison.OrdinalIgnoreCase));
        int port = 8080; string pw = null;
        foreach (var a in args)
        {
            // The text after "/port=" is parsed, so "/port=9090" gives 9090, while "/port=abc"
            // keeps the earlier value (8080 by default). When the switch is repeated, the last
            // valid value wins.
            if (a.StartsWith("/port=", StringComparison.OrdinalIgnoreCase)) port = int.TryParse(a[6..], out var p) ? p : port;
            else if (a.StartsWith("/pw=", StringComparison.OrdinalIgnoreCase)) pw = a[4..];
        }
        // Uninstall takes precedence over every other switch. The exit code is 0 on success and 1
        // on failure, and message boxes are suppressed when /S is given.
        if (uninstall)
        {
            try { DoUninstall(); if (!silent) MessageBox.Show("Το xwebmon απεγκαταστάθηκε.", ServiceName); return 0; }
            catch (Exception ex) { if (!silent) MessageBox.Show("Σφάλμα: " + ex.Message, ServiceName); return 1; }
        }
        if (silent)
        {
            // A silent install returns 2 when the port is busy and not already held by this
            // service, and 1 when DoInstall throws.
            if (!PortOk(port)) return 2;
            try { DoInstall(port, test, pw ?? "", out _); return 0; } catch { return 1; }
        }
        ApplicationConfiguration.Initialize();
        // The GUI path always returns 0; the form reports its own results.
        Application.Run(new SetupForm(port));
        return 0;
    }

    // Extracted guts (shared by the GUI form and /S)
    public static void DoInstall(int port, bool testMode, string desiredPw, out string adminPw)
    {
        // adminPw stays null whenever config.yaml already exists, so callers show a password only
        // on a first install.
        adminPw = null;
        Directory.CreateDirectory(InstallDir); Directory.CreateDirectory(DataDir);
        // The existing service is unregistered first, because the running service would otherwise
        // keep xwebmon.exe in use and the Extract below would fail.
        if (File.Exists(Exe)) Run(Exe, "uninstall-service", out _);
        Extract("xwebmon.exe", Exe);
        ExtractDocs();
        // %ProgramData%\xwebmon holds the web password and SQLite DB ->
        // stop regular users reading it.
        Run("icacls", "\"" + DataDir + "\" /inheritance:r /grant:r \"*S-1-5-18:(OI)(CI)F\" \"*S-1-5-32-544:(OI)(CI)F\"", out _);
        // An existing config is never replaced, which keeps the password and any other settings.
        // Only the port and test_mode are patched.
        if (!File.Exists(Config))
        {
            // Backslashes are doubled before quotes are escaped so the value stays a valid
            // double-quoted YAML string. For example, a"b\ is written as a\"b\\.
            adminPw = string.IsNullOrEmpty(desiredPw) ? RandomPw(16) : desiredPw;
            string tm = testMode ? "true" : "false";
            string yaml =
$@"# xwebmon configuration (Rust edition). Servers / alerts / guard zones are
# managed from the web Settings page after first login; this file is the bootstrap.
database: C:/ProgramData/xwebmon/xwebmon.db
web:
  bind: 0.0.0.0
  port: {port}
  title: ""XWEB Temperature Monitor""
  trusted_proxy: """"
auth:
  user: admin
  password: ""{adminPw.Replace("\\", "\\\\").Replace("\"", "\\\"")}""
test_mode: {tm}
";
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(Config, yaml, new UTF8Encoding(false));
        }
        else
        {
            UpdateConfig(port, testMode);
        }
        // Open the web port in Windows Firewall (idempotent: drop any stale rule first)
        Run("netsh", "advfirewall firewall delete rule name=\"xwebmon web\"", out _);
        Run("netsh", $"advfirewall firewall add rule name=\"xwebmon web\" dir=in action=allow protocol=TCP localport={port}", out _);
        int rc = Run(Exe, "install-service \"" + Config + "\"", out var o);
        // Only the service registration is checked. Failures from icacls, netsh and sc are
        // ignored.
        if (rc != 0) throw new Exception("Αποτυχία εγκατάστασης υπηρεσίας: " + o.Trim());
        // Sets the service to restart after 5000 ms on each of its first three failures, with the
        // failure count reset after 86400 seconds.
        Run("sc", "failure " + ServiceName + " reset= 86400 actions= restart/5000/restart/5000/restart/5000", out _);
        string self = Application.ExecutablePath;
        // The uninstall entry needs a setup executable that stays in the install folder. Copying
        // is skipped when this process already runs from that copy, because a file cannot be
        // copied onto itself.
        if (!string.Equals(self, SetupCopy, StringComparison.OrdinalIgnoreCase)) File.Copy(self, SetupCopy, true);
        using (var k = Registry.LocalMachine.CreateSubKey(UninstKey))
        {
            k.SetValue("DisplayName", "xwebmon — XWEB / Danfoss Temperature Monitor");
            // Falls back to a fixed version string when the executable carries no product version.
            k.SetValue("DisplayVersion", FileVersionInfo.GetVersionInfo(self).ProductVersion ?? "1.4.0");
            k.SetValue("Publisher", "Example Systems");
            k.SetValue("InstallLocation", InstallDir);
            k.SetValue("UninstallString", "\"" + SetupCopy + "\" /uninstall");
            k.SetValue("QuietUninstallString", "\"" + SetupCopy + "\" /uninstall /S");
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
        // Shortcut failures, including a missing WScript.Shell, do not fail the install.
        try { MakeShortcuts(port); } catch { }
    }

    static string DocsDir => Path.Combine(InstallDir, "docs");
    static string StartMenuDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), ServiceName);

    static bool HasResource(string name) => Assembly.GetExecutingAssembly().GetManifestResourceInfo(name) != null;

    static void ExtractDocs()
    {
        Directory.CreateDirectory(DocsDir);
        // Manuals that are not embedded are skipped quietly, unlike Extract, which throws for a
        // missing resource.
        foreach (var n in new[] { UserManual, InstallGuide })
            if (HasResource(n)) Extract(n, Path.Combine(DocsDir, n));
    }

    static void MakeShortcuts(int port)
    {
        Directory.CreateDirectory(StartMenuDir);
        // The .url file is plain INI text, so it opens the web page without going through COM.
        File.WriteAllText(Path.Combine(StartMenuDir, "Πίνακας xwebmon.url"),
            $"[InternetShortcut]\r\nURL=http://localhost:{port}/\r\n", Encoding.ASCII);
        // Shortcuts via late-bound COM — no COM interop dependency needed.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        void Link(string name, string target, string description)
        {
            // Skipping missing targets avoids broken links when a manual was not embedded.
            if (!File.Exists(target)) return;
            dynamic sc = shell.CreateShortcut(Path.Combine(StartMenuDir, name + ".lnk"));
            sc.TargetPath = target; sc.WorkingDirectory = Path.GetDirectoryName(target); sc.Description = description; sc.Save();
        }
        Link("Εγχειρίδιο χρήσης xwebmon", Path.Combine(DocsDir, UserManual), "Εγχειρίδιο χρήσης (PDF)");
        Link("Οδηγός εγκατάστασης xwebmon", Path.Combine(DocsDir, InstallGuide), "Οδηγός εγκατάστασης (PDF)");
        Link("Ρύθμιση xwebmon (θύρα, ενημέρωση, απεγκατάσταση)", SetupCopy, "xwebmon setup");
    }

    /// <summary>
    /// Returns null on success, or a message the caller can display.
    /// </summary>
    public static string OpenManual()
    {
        try
        {
            string path = Path.Combine(DocsDir, UserManual);
            if (!File.Exists(path))
            {
                if (!HasResource(UserManual)) return "Το εγχειρίδιο δεν περιλαμβάνεται σε αυτό το αρχείο.";
                // When the manual was not installed, it is extracted to the temp folder so it can
                // still be opened before or without an install.
                path = Path.Combine(Path.GetTempPath(), UserManual);
                Extract(UserManual, path);
            }
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return null;
        }
        catch (Exception ex) { return "Δεν άνοιξε το εγχειρίδιο (χρειάζεται πρόγραμμα ανάγνωσης PDF): " + ex.Message; }
    }

    public static void DoUninstall()
    {
        // Both the service's own uninstall command and sc are tried, with their results ignored,
        // so removal still proceeds when xwebmon.exe is missing. DataDir is not removed, so
        // config.yaml and the database survive an uninstall.
        if (File.Exists(Exe)) Run(Exe, "uninstall-service", out _);
        Run("sc", "stop " + ServiceName, out _); Run("sc", "delete " + ServiceName, out _);
        Run("netsh", "advfirewall firewall delete rule name=\"xwebmon web\"", out _);
        try { Registry.LocalMachine.DeleteSubKeyTree(UninstKey, false); } catch { }
        try { if (Directory.Exists(StartMenuDir)) Directory.Delete(StartMenuDir, true); } catch { }
        // The ping waits about two seconds so that this setup copy, which lives inside InstallDir,
        // can exit before rmdir deletes the folder.
        string cmd = "/c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"" + InstallDir + "\"";
        Process.Start(new ProcessStartInfo("cmd.exe", cmd) { WindowStyle = ProcessWindowStyle.Hidden, UseShellExecute = true });
    }

    /// <summary>
    /// sc prints SERVICE_NAME and STATE only for an existing service. For an unknown name it prints
    /// an error instead, so this returns false.
    /// </summary>
    public static bool ServiceInstalled() { Run("sc", "query " + ServiceName, out var o); return o.Contains("SERVICE_NAME") || o.Contains("STATE"); }

    static void Extract(string res, string dest)
    {
        // File.Create overwrites dest, which lets a reinstall replace the executable and the
        // manuals.
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(res) ?? throw new Exception("Λείπει το ενσωματωμένο " + res + " (σφάλμα build).");
        using var f = File.Create(dest); s.CopyTo(f);
    }

    static int Run(string file, string args, out string output)
    {
        using var p = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true });
        // stderr is read on its own task while stdout is read here, so a chatty child cannot block
        // on a full pipe while this waits for it.
        var err = p.StandardError.ReadToEndAsync();
        // output is stdout followed by all of stderr, so messages from either stream reach the
        // exception in DoInstall.
        output = p.StandardOutput.ReadToEnd() + err.Result;
        p.WaitForExit(); return p.ExitCode;
    }

    static string RandomPw(int n)
    {
        // The alphabet has 56 characters with look-alike letters and digits left out. Each random
        // byte picks abc[x % 56], so byte 200 maps to index 32, which is 'i'.
        const string abc = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789";
        var b = new byte[n]; RandomNumberGenerator.Create().GetBytes(b); var sb = new StringBuilder(n);
        foreach (var x in b) sb.Append(abc[x % abc.Length]);
        return sb.ToString();
    }

    // Rewrites web.port and test_mode in an existing config.yaml, adding them if
    // missing; every other line is kept as it is.
    static void UpdateConfig(int port, bool testMode)
    {
        var lines = File.ReadAllLines(Config).ToList();
        bool inWeb = false, portSet = false, tmSet = false;
        int webIdx = -1;
        for (int i = 0; i < lines.Count; i++)
        {
            string l = lines[i];
            if (Regex.IsMatch(l, @"^web:\s*$")) { inWeb = true; webIdx = i; continue; }
            if (inWeb && l.Length > 0 && !char.IsWhiteSpace(l[0])) inWeb = false;
            // Only the first port line inside the web block is changed, and its indentation is
            // kept. For example, "  port: 8080" becomes "  port: 9090".
            if (inWeb && !portSet && Regex.IsMatch(l, @"^\s+port:")) { lines[i] = Regex.Replace(l, @"^(\s+port:\s*).*$", "${1}" + port); portSet = true; }
            // Every top-level test_mode line is rewritten, whichever section precedes it.
            if (Regex.IsMatch(l, @"^test_mode:")) { lines[i] = "test_mode: " + (testMode ? "true" : "false"); tmSet = true; }
        }
        // A missing port goes directly under an existing "web:" line. If there is no web block,
        // one is appended at the end.
        if (!portSet) { if (webIdx >= 0) lines.Insert(webIdx + 1, "  port: " + port); else { lines.Add("web:"); lines.Add("  port: " + port); } }
        if (!tmSet) lines.Add("test_mode: " + (testMode ? "true" : "false"));
        // Lines are rejoined with "\n", so CRLF endings in the original file become LF.
        File.WriteAllText(Config, string.Join("\n", lines) + "\n", new UTF8Encoding(false));
    }

    // Port currently in config.yaml (0 = unknown)
    public static int CurrentConfigPort()
    {
        try
        {
            bool inWeb = false;
            foreach (var l in File.ReadAllLines(Config))
            {
                if (Regex.IsMatch(l, @"^web:\s*$")) { inWeb = true; continue; }
                if (inWeb && l.Length > 0 && !char.IsWhiteSpace(l[0])) inWeb = false;
                var m = Regex.Match(l, @"^\s+port:\s*(\d+)");
                // The first port under web: wins. A missing file, an unreadable file or an
                // int.Parse overflow ends in the catch below and gives 0.
                if (inWeb && m.Success) return int.Parse(m.Groups[1].Value);
            }
        }
        catch { }
        return 0;
    }

    // Port can claim if free, OR if xwebmon already holds it (own service + own port)
    public static bool PortOk(int port) => PortFree(port) || (ServiceInstalled() && CurrentConfigPort() == port);
    public static bool PortFree(int port)
    {
        System.Net.Sockets.TcpListener l = null;
        // Binding to IPAddress.Any detects a listener on any local address. The listener is
        // stopped right away, so the port is only checked, not held.
        try { l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, port); l.Start(); return true; }
        catch { return false; }
        finally { try { l?.Stop(); } catch { } }
    }
}
