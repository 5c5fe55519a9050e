/*
 * Runs the app's startup and provides the disk helpers it shares. Run lets only one instance per
 * session continue, and a second launch signals the running one to show itself instead. Before
 * starting the main form, Run sets DPI awareness and the shell identity. Settings are stored as
 * JSON under the local app data folder: they load with a fallback to a backup copy and save
 * through a temporary file. Log appends timestamped lines to a file in the same folder and never
 * throws.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace BraveNo
{
    public class Folder
    {
        public Folder() { }
        public string path { get; set; }
        public string kind { get; set; }
    }

    public class Settings
    {
        /// <summary>
        /// These defaults also apply when loading, because the serializer builds the object with
        /// this constructor, so keys missing from the JSON keep an empty folder list and
        /// auto-update turned on.
        /// </summary>
        public Settings() { folders = new List<Folder>(); autoUpdate = true; }
        public int x { get; set; }
        public int y { get; set; }
        public int w { get; set; }
        public int h { get; set; }
        public bool max { get; set; }
        public List<Folder> folders { get; set; }
        public bool autoUpdate { get; set; }
        public bool trayTold { get; set; }
        public string shownVersion { get; set; }
        public bool sharp { get; set; }
    }

    public static class App
    {
        public const string Version = "1.0.9";

        [DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr ctx);

        [DllImport("user32.dll")]
        private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr ctx);

        [DllImport("shell32.dll")]
        private static extern int SetCurrentProcessExplicitAppUserModelID(
            [MarshalAs(UnmanagedType.LPWStr)] string id);

        public static string Dir;

        public static string Data
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraveNo"); }
        }

        /// <summary>
        /// Serializes log writes from threads of this process only; it does nothing to coordinate
        /// with other processes.
        /// </summary>
        static readonly object logLock = new object();

        public static void Log(string s)
        {
            try
            {
                lock (logLock)
                {
                    Directory.CreateDirectory(Data);
                    string p = Path.Combine(Data, "log.txt");
                    // Once the file passes 400000 bytes it is deleted and the next line starts a
                    // new one, so the log is capped rather than rotated.
                    if (File.Exists(p) && new FileInfo(p).Length > 400000) File.Delete(p);
                    File.AppendAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + s + "\r\n");
                }
            }
            catch { }
        }

        static string SettingsPath { get { return Path.Combine(Data, "settings.json"); } }

        static readonly JavaScriptSerializer js = new JavaScriptSerializer();

        public static Settings LoadSettings()
        {
            // The main file is tried first, then the backup: if settings.json is corrupt but
            // settings.json.bak parses, the backup's values are returned.
            string[] paths = { SettingsPath, SettingsPath + ".bak" };
            foreach (string p in paths)
            {
                try
                {
                    if (File.Exists(p))
                    {
                        string t = File.ReadAllText(p, Encoding.UTF8);
                        Settings s = js.Deserialize<Settings>(t);
                        if (s != null)
                        {
                            // A JSON "folders": null would override the constructor's list, so
                            // this keeps folders non-null for callers.
                            if (s.folders == null) s.folders = new List<Folder>();
                            return s;
                        }
                    }
                }
                catch (Exception ex) { Log("settings not read from " + Path.GetFileName(p) + ": " + ex.Message); }
            }
            // If neither file can be read, including on first run, defaults are returned.
            return new Settings();
        }

        public static void SaveSettings(Settings s)
        {
            try
            {
                Directory.CreateDirectory(Data);
                string tmp = SettingsPath + ".tmp";
                // The full text goes to the .tmp file first, so a failure here leaves
                // settings.json untouched.
                File.WriteAllText(tmp, js.Serialize(s), Encoding.UTF8);
                // The current file is copied to .bak before it is replaced, so the backup holds
                // the previous save that LoadSettings falls back to.
                if (File.Exists(SettingsPath))
                { File.Copy(SettingsPath, SettingsPath + ".bak", true); File.Replace(tmp, SettingsPath, null); }
                else File.Move(tmp, SettingsPath);
            }
            catch (Exception ex) { Log("settings not saved: " + ex.Message); }
        }

        public static void EnableDpi()
        {
            IntPtr perMonitorV2 = new IntPtr(-4);
            // The process-wide setting is tried first; if it reports failure, the setting is
            // applied to the current thread only. Exceptions, such as a missing entry point, are
            // ignored.
            try { if (!SetProcessDpiAwarenessContext(perMonitorV2)) SetThreadDpiAwarenessContext(perMonitorV2); } catch { }
        }

        public static void Run(string[] args)
        {
            bool created;
            // Names starting with Local\ are scoped to the login session, so a second launch in
            // the same session finds the mutex already owned.
            Mutex mutex = new Mutex(true, @"Local\BraveNoWin", out created);
            EventWaitHandle show = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\BraveNoWin.Show");
            // The auto-reset event wakes the running instance once, and this process then exits
            // without showing any UI.
            if (!created) { show.Set(); return; }

            EnableDpi();
            try { SetCurrentProcessExplicitAppUserModelID("Valtatra.BraveNo.1"); } catch { }
            try { Application.EnableVisualStyles(); } catch { }
            try { Application.SetCompatibleTextRenderingDefault(false); } catch { }

            // Null args count as a normal launch, and "-Startup" is matched without regard to
            // case.
            bool startup = args != null && Array.Exists(args, delegate(string a) { return string.Equals(a, "-Startup", StringComparison.OrdinalIgnoreCase); });
            Log("BraveNo " + Version + " starting" + (startup ? " with Windows" : string.Empty));
            // Clicking the app should show a window straight away, not something with no window.
            if (!startup) Splash.ShowNow("Getting your cases ready");

            MainForm main = new MainForm(show, startup);
            Application.Run(main);
            // Keeps the mutex reachable until Application.Run returns, so it is not collected and
            // released while the app is running.
            GC.KeepAlive(mutex);
        }
    }
}
