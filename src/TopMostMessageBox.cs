using System.Drawing;
using System.Windows.Forms;

namespace WindowsApplication1
{
    /// <summary>
    /// A message box that stays above the program's windows: it is owned by a hidden top-most
    /// form. Safe to call from the worker thread, where it blocks until the user answers.
    /// </summary>
    public static class TopMostMessageBox
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            using (Form topmostForm = new Form())
            {
                topmostForm.Size = new Size(1, 1);
                topmostForm.StartPosition = FormStartPosition.Manual;
                topmostForm.Location = new Point(-100, -100);
                topmostForm.ShowInTaskbar = false;
                topmostForm.TopMost = true;
                topmostForm.Show();
                return MessageBox.Show(topmostForm, text, caption, buttons, icon);
            }
        }
    }
}
