/*
 * Builds the setup dialog and routes each button to a Program call: install or update after a port
 * check, uninstall, and opening the manual. The starting port comes from the installed
 * configuration when there is one, else from the constructor argument. After each install or
 * uninstall attempt, whether it succeeded or threw, ShowState asks Program whether the service is
 * installed, relabels the install button and enables uninstall to match.
 */
using System;
using System.Windows.Forms;

namespace XwebmonSetupRust;

// The setup window: web port, test mode and admin password; install or update, uninstall, user manual.
class SetupForm : Form
{
    readonly NumericUpDown port = new() { Minimum = 1, Maximum = 65535, Location = new(190, 15), Width = 90 };
    readonly CheckBox test = new() { Text = "Λειτουργία δοκιμής (test mode)", Location = new(15, 48), AutoSize = true };
    readonly TextBox pw = new() { Location = new(190, 80), Width = 175 };
    readonly Button install = new() { Location = new(15, 140), Size = new(170, 30) };
    readonly Button uninstall = new() { Text = "Απεγκατάσταση", Location = new(195, 140), Size = new(170, 30) };
    readonly Button manual = new() { Text = "Εγχειρίδιο χρήσης", Location = new(15, 180), Size = new(350, 30) };

    public SetupForm(int startPort)
    {
        Text = "Ρύθμιση xwebmon"; ClientSize = new(380, 225); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
        int cur = Program.CurrentConfigPort();
        // A positive configured port wins over startPort. The result is clamped because
        // NumericUpDown.Value throws outside its range, so 70000 with nothing installed shows
        // 65535.
        port.Value = Math.Max(port.Minimum, Math.Min(port.Maximum, cur > 0 ? cur : startPort));
        Controls.AddRange(new Control[] {
            new Label { Text = "Θύρα web:", Location = new(15, 18), AutoSize = true }, port, test,
            new Label { Text = "Κωδικός διαχειριστή:", Location = new(15, 83), AutoSize = true }, pw,
            new Label { Text = "(κενό: τυχαίος· μόνο στην πρώτη εγκατάσταση)", Location = new(15, 110), AutoSize = true },
            install, uninstall, manual });
        install.Click += (_, _) =>
        {
            if (!Program.PortOk((int)port.Value)) { MessageBox.Show($"Η θύρα {port.Value} χρησιμοποιείται από άλλο πρόγραμμα.", "xwebmon"); return; }
            try
            {
                // A null adminPw marks an update. Otherwise the password chosen or generated for a
                // first install is copied into the field so the user can still read it.
                Program.DoInstall((int)port.Value, test.Checked, pw.Text, out var adminPw);
                if (adminPw == null) MessageBox.Show("Το xwebmon ενημερώθηκε.", "xwebmon");
                else { pw.Text = adminPw; MessageBox.Show("Το xwebmon εγκαταστάθηκε.\nΚωδικός διαχειριστή (χρήστης admin): " + adminPw + "\nΘα τον βρείτε και στο πεδίο «Κωδικός διαχειριστή».", "xwebmon"); }
            }
            catch (Exception ex) { MessageBox.Show("Σφάλμα: " + ex.Message, "xwebmon"); }
            ShowState();
        };
        uninstall.Click += (_, _) =>
        {
            try { Program.DoUninstall(); MessageBox.Show("Το xwebmon απεγκαταστάθηκε.", "xwebmon"); }
            catch (Exception ex) { MessageBox.Show("Σφάλμα: " + ex.Message, "xwebmon"); }
            ShowState();
        };
        // The pattern test skips the message box whenever OpenManual returns null.
        manual.Click += (_, _) => { if (Program.OpenManual() is string m) MessageBox.Show(m, "xwebmon"); };
        ShowState();
    }

    void ShowState() { bool installed = Program.ServiceInstalled(); install.Text = installed ? "Ενημέρωση" : "Εγκατάσταση"; uninstall.Enabled = installed; }
}
