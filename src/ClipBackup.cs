/*
 * Snapshots one clipboard value, taking the first format present in the order text, image, file
 * list, and can later put that value back. Save and Restore both retry because the clipboard may
 * be held open elsewhere and the calls then throw.
 */
using System;
using System.Windows.Forms;

namespace Fenlator
{
    // Backs up and restores the user's clipboard around a flow that temporarily
    // borrows the clipboard.
    internal class ClipBackup
    {
        public string Text;
        private System.Drawing.Image image;
        private System.Collections.Specialized.StringCollection files;

        public static ClipBackup Save()
        {
            ClipBackup b = new ClipBackup();
            // Save tries up to 12 times, 25 ms apart, and logs only the last failure. An
            // unreadable clipboard yields an empty backup, and Restore on it does nothing.
            for (int i = 0; i < 12; i++)
            {
                try
                {
                    if (Clipboard.ContainsText()) b.Text = Clipboard.GetText();
                    else if (Clipboard.ContainsImage()) b.image = Clipboard.GetImage();
                    else if (Clipboard.ContainsFileDropList()) b.files = Clipboard.GetFileDropList();
                    break;
                }
                catch (Exception ex)
                {
                    if (i == 11) Log.Write("Không đọc được clipboard: " + ex.Message);
                    System.Threading.Thread.Sleep(25);
                }
            }
            return b;
        }

        public void Restore()
        {
            for (int i = 0; i < 6; i++)
            {
                try
                {
                    if (Text != null) Clipboard.SetDataObject(Text, true, 10, 50);
                    else if (image != null) Clipboard.SetDataObject(image, true, 10, 50);
                    else if (files != null) Clipboard.SetFileDropList(files);
                    break;
                }
                catch { System.Threading.Thread.Sleep(30); }
            }
        }
    }
}
