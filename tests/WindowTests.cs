/*
 * Exercises SetupForm inside the test process after Enter points it at the sandbox, clicking its
 * buttons and checking the manual file, the configuration and the button states. Click keeps modal
 * message boxes from blocking the test.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace XwebmonSetupRust.Tests;

public class WindowTests : Sandbox
{
    // Clicks the button, then closes each message box that the click opens, as its user would.
    static void Click(Form form, Button button)
    {
        using var timer = new Timer { Interval = 100 };
        // PerformClick runs the handler synchronously, and MessageBox.Show pumps messages while it
        // waits. This WinForms timer therefore fires on the UI thread and closes every form except
        // the dialog itself.
        timer.Tick += (_, _) => { foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList()) f.Close(); };
        timer.Start();
        button.PerformClick();
    }

    [Fact]
    public void WindowOpensTheManualInstallsShowingThePasswordAndUninstalls()
    {
        Enter();
        int port = FreePort();
        string extracted = Path.Combine(Path.GetTempPath(), Program.UserManual);
        // Removing any earlier copy makes the byte comparison below prove that the click wrote it.
        File.Delete(extracted);
        using var form = new SetupForm(port);
        using (var far = new SetupForm(70000)) Assert.Equal(65535, far.Controls.OfType<NumericUpDown>().Single().Value);
        form.Show();
        // The buttons come back in AddRange order: install, uninstall, manual.
        var buttons = form.Controls.OfType<Button>().ToArray();
        Button install = buttons[0], uninstall = buttons[1], manual = buttons[2];
        Click(form, manual); // not installed yet: the embedded manual
        Assert.Equal(File.ReadAllBytes(Path.Combine(Here, "../../../../docs", Program.UserManual)), File.ReadAllBytes(extracted));
        Assert.Equal("Εγκατάσταση", install.Text);
        Assert.False(uninstall.Enabled);
        form.Controls.OfType<CheckBox>().Single().Checked = true;
        var held = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, port);
        held.Start();
        Click(form, install); // refused: another program holds the port
        held.Stop();
        Assert.False(File.Exists(Config));
        Click(form, install);
        // The field was left empty, so install generated a password and wrote it back into the
        // field.
        string pw = form.Controls.OfType<TextBox>().Single().Text;
        Assert.Matches("^[A-Za-z2-9]{16}$", pw);
        string config = File.ReadAllText(Config);
        Assert.Contains($"\n  port: {port}\n", config);
        Assert.Contains($"\n  password: \"{pw}\"\n", config);
        Assert.Contains("\ntest_mode: true\n", config);
        Assert.Equal("Ενημέρωση", install.Text);
        // The port read from the installed configuration overrides startPort 1.
        using (var again = new SetupForm(1)) Assert.Equal(port, again.Controls.OfType<NumericUpDown>().Single().Value);
        Click(form, uninstall);
        Assert.Contains("FAILED 1060", Sc("query xwebmon"));
        Assert.Equal("Εγκατάσταση", install.Text);
    }
}
