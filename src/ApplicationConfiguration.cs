/*
 * net48 has no generated ApplicationConfiguration; this does what the generated one does for this
 * program: visual styles on, compatible text rendering off.
 */
using System.Windows.Forms;

namespace StreamRelay;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
