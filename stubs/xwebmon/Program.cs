// Stand-in for the xwebmon service binary, which is not part of this source: it only registers and
// removes the "xwebmon" service through sc, as the setup calls it.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "install-service")
        {
            if (!File.Exists(args[1])) { Console.Error.WriteLine("Δεν βρέθηκε το αρχείο ρυθμίσεων " + args[1]); return 2; }
            int rc = Sc($"create xwebmon binPath= \"{Assembly.GetExecutingAssembly().Location} {args[1]}\" start= auto");
            return rc != 0 ? rc : Sc("start xwebmon");
        }
        if (args.Length == 1 && args[0] == "uninstall-service") { Sc("stop xwebmon"); return Sc("delete xwebmon"); }
        Console.Error.WriteLine("usage: xwebmon install-service <config> | uninstall-service");
        return 1;
    }

    static int Sc(string args)
    {
        using var p = Process.Start(new ProcessStartInfo("sc", args) { UseShellExecute = false });
        p.WaitForExit(); return p.ExitCode;
    }
}
