using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using OverWarden.Stubs;
using Xunit;

// The tests share port 8420, the stand-ins' log and the environment.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OverWarden.Tests
{
    public class TrayTests : IDisposable
    {
        /// <summary>
        /// One mask covers private instance and static members, so it finds fields such as _icon,
        /// the private UpdateUi method and the static Program.Main alike.
        /// </summary>
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        private static readonly string Stubs = FindStubs();
        private readonly string _log = Path.GetTempFileName();

        // Mono posts the quit of a form-less message loop to the first thread that used WinForms,
        // so every tray runs on this one thread, as in the program.
        private static readonly BlockingCollection<Action> UiWork = StartUiThread();

        /// <summary>
        /// Static field initializers run before this body, so Stubs is already set here; the
        /// variables change for the whole process and stay set for every test.
        /// </summary>
        static TrayTests()
        {
            Environment.SetEnvironmentVariable("ProgramFiles", Stubs);
            Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public TrayTests()
        {
            // Process-wide, so it only stays correct because parallel runs are disabled.
            Environment.SetEnvironmentVariable("STUB_LOG", _log);
        }

        public void Dispose()
        {
            File.Delete(_log);
        }

        /// <summary>
        /// Walks up from the test output folder until a parent has a stubs child, so a stubs folder
        /// must exist in some ancestor.
        /// </summary>
        private static string FindStubs()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            return Path.Combine(dir.FullName, "stubs");
        }

        /// <summary>
        /// The field's runtime value must be castable to T, and the name must match a field
        /// exactly.
        /// </summary>
        private static T Field<T>(TrayContext ctx, string name)
        {
            return (T)typeof(TrayContext).GetField(name, Hidden).GetValue(ctx);
        }

        private static ToolStripItem Row(TrayContext ctx, string text)
        {
            // Single throws unless exactly one row has this text, so a renamed or duplicated row
            // fails the test here.
            return Field<NotifyIcon>(ctx, "_icon").ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == text);
        }

        private static void UpdateUi(TrayContext ctx, HealthInfo health, bool svcExists, bool svcRunning)
        {
            // Exceptions thrown inside UpdateUi arrive wrapped in a TargetInvocationException.
            typeof(TrayContext).GetMethod("UpdateUi", Hidden).Invoke(ctx, new object[] { health, svcExists, svcRunning });
        }

        private static int Main(params string[] args)
        {
            // The args array is passed as the single element of the argument array, so it binds to
            // Main's one string[] parameter; the boxed exit code is unboxed to int.
            return (int)typeof(TrayContext).Assembly.GetType("OverWarden.Program").GetMethod("Main", Hidden)
                .Invoke(null, new object[] { args });
        }

        /// <summary>
        /// Polls up to 200 times with 50 ms pauses, about 10 seconds, pumping messages with
        /// DoEvents each round so the tray's posted work can run; it must be called on the UI
        /// thread for that pumping to reach the tray.
        /// </summary>
        private static bool WaitFor(Func<bool> done)
        {
            for (int i = 0; i < 200 && !done(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            return done();
        }

        private void AssertRecorded(string line)
        {
            // Matches a whole line exactly, not a substring.
            Assert.True(WaitFor(() => File.ReadAllLines(_log).Contains(line)), "not recorded: " + line);
        }

        private static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            // WinForms needs a single-threaded apartment; as a background thread it does not keep
            // the test process alive.
            var ui = new Thread(() => { foreach (Action a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            return work;
        }

        private static void OnUiThread(Action test)
        {
            Exception failure = null;
            var done = new ManualResetEventSlim();
            // Any exception is caught here so the UI thread survives for later tests and the
            // failure reaches the waiting test thread.
            UiWork.Add(() =>
            {
                try { test(); }
                catch (Exception e) { failure = e; }
                done.Set();
            });
            Assert.True(done.Wait(20000), "the UI thread did not finish");
            // Capture keeps the original stack trace when rethrowing on the test thread.
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        private static void WithTray(Action<TrayContext> test)
        {
            OnUiThread(() =>
            {
                var ctx = new TrayContext();
                try { test(ctx); }
                finally { ctx.ExitThread(); }
            });
        }

        [Fact]
        public void ProbePrintsAndWritesTheHealthLineAndExitsByApiState()
        {
            string file = Path.GetTempFileName();
            using (new HealthApi("--status", "ok", "--version", "2.4", "--running", "1", "--total", "3"))
            {
                // Exit code 0 while the API answers; after the using block closes the listener,
                // the same probe writes api-down and returns 1.
                Assert.Equal(0, Main("--probe", file));
                Assert.Equal("status=ok version=2.4 running=1 total=3" + Environment.NewLine, File.ReadAllText(file));
            }
            Assert.Equal(1, Main("--probe", file));
            Assert.Equal("api-down" + Environment.NewLine, File.ReadAllText(file));
            File.Delete(file);
        }

        [Fact]
        public void TrayShowsTheFirstPollInStatusRowAndTooltip()
        {
            // The using statement covers the whole WithTray call, so the API answers for the full
            // test.
            using (new HealthApi("--status", "ok", "--version", "2.4", "--running", "1", "--total", "3"))
            WithTray(ctx =>
            {
                var status = Field<ToolStripMenuItem>(ctx, "_statusItem");
                // The row starts as Connecting…; any other text means a poll result was applied.
                Assert.True(WaitFor(() => status.Text != "Connecting…"), "no poll landed");
                Assert.Equal("1 of 3 servers running · v2.4", status.Text);
                Assert.Equal("OverWarden — 1 of 3 servers running · v2.4", Field<NotifyIcon>(ctx, "_icon").Text);
                Assert.False(Field<ToolStripMenuItem>(ctx, "_startItem").Available);
                Assert.False(Field<ToolStripMenuItem>(ctx, "_stopItem").Available);
            });
        }

        [Fact]
        public void OpenDashboardRowAndDoubleClickOpenEdgeAppWindow()
        {
            WithTray(ctx =>
            {
                Row(ctx, "Open dashboard").PerformClick();
                AssertRecorded("--app=http://localhost:3000");
                // Emptying the log proves the next line comes from the double click, not from the
                // earlier row click.
                File.WriteAllText(_log, "");
                var icon = Field<NotifyIcon>(ctx, "_icon");
                // OnDoubleClick is protected, so it is invoked by reflection to raise DoubleClick
                // as a two-click left press would.
                typeof(NotifyIcon).GetMethod("OnDoubleClick", Hidden)
                    .Invoke(icon, new object[] { new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0) });
                AssertRecorded("--app=http://localhost:3000");
            });
        }

        [Fact]
        public void CheckForUpdatesOpensTheSettingsPage()
        {
            WithTray(ctx =>
            {
                Row(ctx, "Check for updates…").PerformClick();
                AssertRecorded("--app=http://localhost:3000/settings");
            });
        }

        [Fact]
        public void ServiceRowsFollowTheServiceStateAndRunNet()
        {
            WithTray(ctx =>
            {
                var start = Field<ToolStripMenuItem>(ctx, "_startItem");
                var stop = Field<ToolStripMenuItem>(ctx, "_stopItem");
                // Calling UpdateUi directly sets the service state without a real service.
                UpdateUi(ctx, new HealthInfo(), true, false);
                Assert.True(start.Available);
                Assert.False(stop.Available);
                start.PerformClick();
                AssertRecorded("start OverWarden");
                UpdateUi(ctx, new HealthInfo(), true, true);
                Assert.False(start.Available);
                Assert.True(stop.Available);
                stop.PerformClick();
                AssertRecorded("stop OverWarden");
            });
        }

        [Fact]
        public void ExitEndsTheMessageLoopAndHidesTheIcon()
        {
            NotifyIcon icon = null;
            OnUiThread(() =>
            {
                var ctx = new TrayContext();
                icon = Field<NotifyIcon>(ctx, "_icon");
                EventHandler clickExit = null;
                // The handler removes itself first so Exit is clicked only once, on the first idle
                // after Application.Run has started the loop; Run then returns and the test can
                // check the icon.
                clickExit = (s, e) =>
                {
                    Application.Idle -= clickExit;
                    Row(ctx, "Exit — servers keep running").PerformClick();
                };
                Application.Idle += clickExit;
                Application.Run(ctx);
            });
            // Checked on the test thread after the UI action has fully returned.
            Assert.False(icon.Visible);
        }

        [Fact]
        public void SecondInstanceExitsAtOnceWithoutATray()
        {
            // The test thread owns the named mutex, so Main on another thread finds it taken; it
            // must return 0 within 10 seconds, or Join times out because it started a tray.
            using (new Mutex(true, "OverWardenTraySingleton"))
            {
                int code = -1;
                var second = new Thread(() => code = Main()) { IsBackground = true };
                second.Start();
                Assert.True(second.Join(10000), "the second instance started a tray");
                Assert.Equal(0, code);
            }
        }

        [Theory]
        [InlineData(true, 0, 0, "2.4", false, false, "No game servers yet · v2.4")]
        [InlineData(true, 1, 1, "", false, false, "1 of 1 server running")]
        [InlineData(true, -1, -1, "2.4", true, true, "Dashboard is up · v2.4")]
        [InlineData(false, -1, -1, "", true, false, "OverWarden service is stopped")]
        [InlineData(false, -1, -1, "", true, true, "Starting…")]
        [InlineData(false, -1, -1, "", false, false, "API not reachable")]
        [InlineData(true, 3, 1, "2.4.0-preview.17+build.20261213", false, false, "1 of 3 servers running · v2.4.0-preview.17+build.20261213")]
        public void StatusRowServiceRowsAndTooltipFollowEachState(bool apiUp, int total, int running, string version,
            bool svcExists, bool svcRunning, string expected)
        {
            WithTray(ctx =>
            {
                var health = new HealthInfo { ApiUp = apiUp, Total = total, Running = running, Version = version };
                UpdateUi(ctx, health, svcExists, svcRunning);
                Assert.Equal(expected, Field<ToolStripMenuItem>(ctx, "_statusItem").Text);
                // Start is shown only for an existing stopped service and Stop only for a running
                // one; the separator follows whether the service exists.
                Assert.Equal(svcExists && !svcRunning, Field<ToolStripMenuItem>(ctx, "_startItem").Available);
                Assert.Equal(svcExists && svcRunning, Field<ToolStripMenuItem>(ctx, "_stopItem").Available);
                Assert.Equal(svcExists, Field<ToolStripSeparator>(ctx, "_serviceSep").Available);
                string tip = "OverWarden — " + expected;
                // The tooltip is OverWarden — plus the status, cut to 63 characters: in the last
                // row the 13-character prefix, 26 characters of text and a 31-character version
                // make 70, so the last 7 characters are cut.
                Assert.Equal(tip.Substring(0, Math.Min(63, tip.Length)), Field<NotifyIcon>(ctx, "_icon").Text);
            });
        }

        [Fact]
        public void FetchKeepsMissingCountsAndVersionEmpty()
        {
            HealthInfo health;
            // This API sends only status, so Fetch must fill running, total and version with -1,
            // -1 and an empty string.
            using (new HealthApi("--status", "ok"))
                health = Health.Fetch();
            Assert.True(health.ApiUp);
            Assert.Equal(-1, health.Running);
            Assert.Equal(-1, health.Total);
            Assert.Equal("", health.Version);
            WithTray(ctx =>
            {
                // Those defaults give the plain status text, with no counts and no version suffix.
                UpdateUi(ctx, health, false, false);
                Assert.Equal("Dashboard is up", Field<ToolStripMenuItem>(ctx, "_statusItem").Text);
            });
        }
    }
}
