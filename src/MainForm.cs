/*
 * The main window restores its last saved position, size and maximized state, and saves them back
 * when it closes. It may start hidden. A thread-pool wait on the handle passed in runs on every
 * signal and uses BeginInvoke to move the work to the UI thread, where Bring shows and activates
 * the window. The first Shown event closes the splash. Closing unregisters the wait.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace BraveNo
{
    public class MainForm : Form
    {
        readonly Settings settings;
        readonly RegisteredWaitHandle wait;
        bool hidden;

        public MainForm(EventWaitHandle show, bool startup)
        {
            Text = "BraveNo";
            // When set, only the first SetVisibleCore call is forced to false, so the window stays
            // hidden until Bring shows it.
            hidden = startup;
            settings = App.LoadSettings();
            // Zero width or height, as in fresh settings, keeps the default placement.
            if (settings.w > 0 && settings.h > 0)
            {
                StartPosition = FormStartPosition.Manual;
                Bounds = new Rectangle(settings.x, settings.y, settings.w, settings.h);
            }
            if (settings.max) WindowState = FormWindowState.Maximized;
            // BeginInvoke needs a window handle, and a hidden form would not create one on its
            // own.
            CreateHandle();
            // A timeout of -1 waits forever, and false keeps the wait registered after each
            // signal.
            wait = ThreadPool.RegisterWaitForSingleObject(show, delegate { BeginInvoke(new MethodInvoker(Bring)); }, null, -1, false);
        }

        void Bring()
        {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        protected override void SetVisibleCore(bool value)
        {
            if (hidden) { hidden = false; value = false; }
            base.SetVisibleCore(value);
        }

        protected override void OnShown(EventArgs e)
        {
            Splash.Close();
            base.OnShown(e);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // When the window is maximized or minimized, RestoreBounds gives the normal size to
            // save.
            Rectangle r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            settings.x = r.X; settings.y = r.Y; settings.w = r.Width; settings.h = r.Height;
            settings.max = WindowState == FormWindowState.Maximized;
            App.SaveSettings(settings);
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            wait.Unregister(null);
            base.OnFormClosed(e);
        }
    }
}
