using System.Windows.Forms;

namespace XwebmonSetupRust;

// net48 has no generated ApplicationConfiguration, so this is its plainest form.
static class ApplicationConfiguration
{
    public static void Initialize() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); }
}
