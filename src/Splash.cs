/*
 * Shows a borderless, centered 360 by 120 window with one label that fills it. The window is kept
 * in a static field until Close closes it and clears the field.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BraveNo
{
    public static class Splash
    {
        static Form form;

        public static void ShowNow(string text)
        {
            form = new Form();
            form.FormBorderStyle = FormBorderStyle.None;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.ShowInTaskbar = false;
            form.Size = new Size(360, 120);
            Label label = new Label();
            label.Text = text;
            label.Dock = DockStyle.Fill;
            label.TextAlign = ContentAlignment.MiddleCenter;
            form.Controls.Add(label);
            form.Show();
            // Processes pending messages so the splash paints before the caller continues.
            Application.DoEvents();
        }

        public static void Close()
        {
            // A repeated call, or a call without ShowNow, does nothing.
            if (form == null) return;
            form.Close();
            form = null;
        }
    }
}
