/*
 * Formats a message from composite-format arguments and shows it in a modal OK/Cancel box, with an
 * error icon for errors and none for information, returning the button pressed.
 */
using System;
using System.Windows.Forms;

namespace Obvirio.Telvivex.Util
{
  // show error and information message boxes
  internal class Dialog
  {
    public static DialogResult ShowError(string title, string message, params Object[] arguments)
    {
      string bodyText = String.Format(message, arguments);
      return MessageBox.Show(bodyText, title, MessageBoxButtons.OKCancel, MessageBoxIcon.Error);
    }

    public static DialogResult ShowInfo(string title, string message, params Object[] arguments)
    {
      string bodyText = String.Format(message, arguments);
      return MessageBox.Show(bodyText, title, MessageBoxButtons.OKCancel);
    }
  }
}
