/*
 * Each test gets a fresh temporary folder through XDG_DATA_HOME and creates App.Data before use.
 * The tests check that settings fall back to the replaced file and that the log starts over past
 * its limit. Launch tests run App.Run on an STA thread with a message filter that records the
 * splash and the visible MainForm. Polling then waits for the expected state.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BraveNo.Tests
{
    public class AppTests
    {
        public AppTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
            Directory.CreateDirectory(App.Data);
        }

        static string DataFile(string name) { return Path.Combine(App.Data, name); }

        [Fact]
        public void SettingsKeepTheReplacedFileAndFallBackToIt()
        {
            Settings s = new Settings();
            s.w = 10; App.SaveSettings(s);
            s.w = 20; App.SaveSettings(s);
            // The current file is corrupt, so loading must return the earlier save, where w is 10.
            File.WriteAllText(DataFile("settings.json"), "{not json");
            Assert.Equal(10, App.LoadSettings().w);
            // A null folders value must still load as an empty list.
            File.WriteAllText(DataFile("settings.json"), "{\"folders\":null}");
            Assert.Empty(App.LoadSettings().folders);
        }

        [Fact]
        public void LogStartsAfreshPastItsLimit()
        {
            // 400001 characters is past the limit, so logging one line must leave the file short.
            File.WriteAllText(DataFile("log.txt"), new string('x', 400001));
            App.Log("after");
            Assert.True(new FileInfo(DataFile("log.txt")).Length < 100);
        }

        class Watch : IMessageFilter
        {
            public MainForm main;
            public bool splash, looping;
            public Thread thread;

            public bool PreFilterMessage(ref Message m)
            {
                // Any form other than MainForm counts as the splash. The main window is recorded
                // only once it is visible.
                foreach (Form f in Application.OpenForms)
                    if (!(f is MainForm)) splash = true;
                    else if (f.Visible) main = (MainForm)f;
                // Set as soon as the message loop is pumping.
                looping = true;
                // Returning false lets every message dispatch normally.
                return false;
            }

            public void Close()
            {
                main.Invoke(new MethodInvoker(main.Close));
                Assert.True(thread.Join(10000));
            }
        }

        static Watch Start(params string[] args)
        {
            GC.Collect(); GC.WaitForPendingFinalizers();
            Watch w = new Watch();
            w.thread = new Thread(() => { Application.AddMessageFilter(w); App.Run(args); Application.RemoveMessageFilter(w); });
            w.thread.SetApartmentState(ApartmentState.STA);
            w.thread.Start();
            return w;
        }

        static void Until(Func<bool> done)
        {
            // Polls at most 200 times, 50 ms apart, which is about ten seconds.
            for (int i = 0; i < 200 && !done(); i++) Thread.Sleep(50);
            Assert.True(done());
        }

        [Fact]
        public void StartShowsTheWindowWhereItWasClosed()
        {
            Settings s = new Settings();
            s.folders.Add(new Folder { path = "cases" });
            App.SaveSettings(s);
            Watch w = Start();
            // A count of one means the splash has closed.
            Until(() => w.main != null && Application.OpenForms.Count == 1);
            Assert.True(w.splash);
            Rectangle r = new Rectangle(40, 50, 300, 200);
            w.main.Invoke(new MethodInvoker(() => w.main.Bounds = r));
            w.Close();
            s = App.LoadSettings();
            Assert.Equal(r, new Rectangle(s.x, s.y, s.w, s.h));
            Assert.Equal("cases", s.folders[0].path);
            // A second start must reopen with the same bounds.
            w = Start();
            Until(() => w.main != null);
            Assert.Equal(r, w.main.Bounds);
            w.Close();
        }

        [Fact]
        public void SecondLaunchShowsTheHiddenWindow()
        {
            // With -Startup, no splash appears and the window stays hidden even while the loop
            // runs.
            Watch w = Start("-Startup");
            Until(() => w.looping);
            Assert.True(w.main == null && !w.splash);
            // Mono starts each registered wait on a pool thread: let the pool reach them before signalling.
            ManualResetEvent pooled = new ManualResetEvent(false);
            ThreadPool.QueueUserWorkItem(delegate { pooled.Set(); });
            pooled.WaitOne();
            // A second launch must exit within five seconds and cause the first instance to show
            // its window.
            Thread second = new Thread(() => App.Run(null));
            second.Start();
            Assert.True(second.Join(5000));
            Until(() => w.main != null);
            w.Close();
        }
    }
}
