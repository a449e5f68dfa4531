using System.Windows.Forms;

namespace Obvirio.Telvivex.UI.Controls
{
    /// <summary>
    /// A command-link button: on Windows the native BS_COMMANDLINK style, elsewhere a tall button.
    /// </summary>
    public class CommandLink : Button
    {
        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                if (FlatStyle == FlatStyle.System && System.Environment.OSVersion.Platform == System.PlatformID.Win32NT)
                    cp.Style |= 0x0E; // BS_COMMANDLINK
                return cp;
            }
        }
    }
}
