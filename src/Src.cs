/*
 * Runs a Windows tray icon that reports on a local service and its HTTP health endpoint, and lets
 * the user open a dashboard or start and stop the service. Main either runs a one-shot health
 * probe for --probe or, guarded by a named mutex, runs TrayContext's message loop. TrayContext
 * starts a thread-pool timer that calls PollOnce at once and then every 20 seconds. PollOnce calls
 * Health.Fetch, queries the service controller, and marshals the results to UpdateUi through a
 * hidden control. Menu actions call Dashboard.Open, which prefers Edge in app mode, or
 * ServiceCommand, which launches net.exe elevated.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace OverWarden
{
    // One dashboard API poll — plain data so the UI thread never blocks on HTTP.
    internal sealed class HealthInfo
    {
        /// <summary>
        /// ApiUp becomes true only after a response body has been read, and Describe then ignores
        /// every other field when it is false.
        /// </summary>
        public bool ApiUp;
        public string Status = "";
        public string Version = "";
        /// <summary>
        /// -1 means the count was absent from the body, so UpdateUi can tell a missing count from a
        /// real zero; each count is replaced only when its regex matches and parses.
        /// </summary>
        public int Running = -1;
        public int Total = -1;

        public string Describe()
        {
            // A parsed reply prints like "status=ok version=1.2 running=2 total=3"; missing
            // strings print empty and missing counts as -1.
            if (!ApiUp) return "api-down";
            return string.Format("status={0} version={1} running={2} total={3}",
                Status, Version, Running, Total);
        }
    }

    // Queries GET /api/health, no auth.
    internal static class Health
    {
        private const string Url = "http://127.0.0.1:8420/api/health";

        public static HealthInfo Fetch()
        {
            var info = new HealthInfo();
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(Url);
                // Timeout bounds GetResponse and ReadWriteTimeout bounds reading the stream, so a
                // hung server holds the poll thread for seconds, not indefinitely.
                req.Timeout = 3000;
                req.ReadWriteTimeout = 3000;
                req.UserAgent = "OverWardenTray";
                using (var resp = req.GetResponse())
                using (var reader = new StreamReader(resp.GetResponseStream()))
                {
                    string body = reader.ReadToEnd();
                    // GetResponse throws WebException on 4xx/5xx replies, so reaching here means a
                    // successful response came back.
                    info.ApiUp = true;
                    // Small flat JSON — parse the few fields we show, no serializer dependency.
                    info.Status = Match1(body, "\"status\"\\s*:\\s*\"(\\w+)\"");
                    info.Version = Match1(body, "\"version\"\\s*:\\s*\"([^\"]+)\"");
                    int v;
                    // \d+ admits no sign, so a negative count never matches; a number too large
                    // for Int32 fails TryParse; either way the field stays -1.
                    if (Int32.TryParse(Match1(body, "\"running\"\\s*:\\s*(\\d+)"), out v)) info.Running = v;
                    if (Int32.TryParse(Match1(body, "\"total\"\\s*:\\s*(\\d+)"), out v)) info.Total = v;
                }
            }
            catch (Exception)
            {
                // Timeouts, refused connections and HTTP errors all end up here and report the API
                // as down.
                info.ApiUp = false;
            }
            return info;
        }

        private static string Match1(string body, string pattern)
        {
            var m = Regex.Match(body, pattern);
            // Returns "" on no match, which then fails TryParse for the numeric fields.
            return m.Success ? m.Groups[1].Value : "";
        }
    }

    // Opens the dashboard, preferring a chromeless Edge --app window.
    internal static class Dashboard
    {
        private const string HomeUrl = "http://localhost:3000";

        private static string EdgePath()
        {
            // Checked in order; the first msedge.exe that exists wins, otherwise null selects the
            // default browser.
            string[] candidates =
            {
                Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%\\Microsoft\\Edge\\Application\\msedge.exe"),
                Environment.ExpandEnvironmentVariables("%ProgramFiles%\\Microsoft\\Edge\\Application\\msedge.exe"),
            };
            foreach (string c in candidates)
                if (File.Exists(c)) return c;
            return null;
        }

        public static void Open(string path)
        {
            string url = HomeUrl + (path ?? "");
            try
            {
                string edge = EdgePath();
                if (edge != null)
                    Process.Start(edge, "--app=" + url);
                else
                    Process.Start(url); // default browser
            }
            catch (Exception) { }
        }
    }

    // The tray UI: a NotifyIcon plus its menu, driven by status polls and actions.
    internal sealed class TrayContext : ApplicationContext
    {
        private const string ServiceName = "OverWarden";

        private readonly NotifyIcon _icon;
        private readonly ToolStripMenuItem _statusItem;
        private readonly ToolStripMenuItem _startItem;
        private readonly ToolStripMenuItem _stopItem;
        private readonly ToolStripSeparator _serviceSep;
        private readonly Control _sync;             // UI-thread marshalling for the poll thread
        private readonly System.Threading.Timer _poll;

        public TrayContext()
        {
            // Control used only to marshal status updates onto the UI thread.
            _sync = new Control();
            // CreateControl makes the window handle now, on the constructing UI thread, so that
            // BeginInvoke from the timer thread has a handle bound to that thread.
            _sync.CreateControl();

            var header = new ToolStripMenuItem("Open dashboard");
            header.Font = new System.Drawing.Font(header.Font, System.Drawing.FontStyle.Bold);
            header.Click += (s, e) => Dashboard.Open(null);

            _statusItem = new ToolStripMenuItem("Connecting…");
            _statusItem.Enabled = false; // informational row

            _startItem = new ToolStripMenuItem("Start OverWarden service");
            _startItem.Click += (s, e) => ServiceCommand("start");

            _stopItem = new ToolStripMenuItem("Stop OverWarden service");
            _stopItem.Click += (s, e) => ServiceCommand("stop");

            _serviceSep = new ToolStripSeparator();
            // Service rows stay hidden until a poll learns whether the service exists.
            _startItem.Visible = false;
            _stopItem.Visible = false;
            _serviceSep.Visible = false;

            var update = new ToolStripMenuItem("Check for updates…");
            update.Click += (s, e) => Dashboard.Open("/settings");

            var exit = new ToolStripMenuItem("Exit — servers keep running");
            exit.Click += (s, e) => ExitThread();

            var menu = new ContextMenuStrip();
            menu.Items.Add(header);
            menu.Items.Add(_statusItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(_startItem);
            menu.Items.Add(_stopItem);
            menu.Items.Add(_serviceSep);
            menu.Items.Add(update);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(exit);

            _icon = new NotifyIcon();
            _icon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            _icon.Text = "OverWarden — connecting…";
            _icon.ContextMenuStrip = menu;
            _icon.Visible = true;
            _icon.DoubleClick += (s, e) => Dashboard.Open(null);

            // Due time 0 fires the first poll immediately on a thread-pool thread, then every 20
            // s; callbacks are not serialized, so a slow poll could overlap the next.
            _poll = new System.Threading.Timer(delegate { PollOnce(); }, null, 0, 20000);
        }

        // Background thread: query health + service state, bounce onto the UI thread.
        // Everything here is bounded — the 3s HTTP timeout and the local service query.
        private void PollOnce()
        {
            HealthInfo health = Health.Fetch();
            bool svcExists = false, svcRunning = false;
            try
            {
                // Reading Status throws when the service is not installed, which lands in the
                // catch and leaves svcExists false.
                using (var sc = new ServiceController(ServiceName))
                {
                    // StartPending counts as running, so a starting service offers Stop rather
                    // than Start.
                    svcRunning = sc.Status == ServiceControllerStatus.Running
                              || sc.Status == ServiceControllerStatus.StartPending;
                    svcExists = true;
                }
            }
            catch (Exception) { svcExists = false; }

            try
            {
                // BeginInvoke posts without waiting, so the poll thread never blocks on the UI;
                // the delegate captures this poll's values.
                _sync.BeginInvoke((MethodInvoker)delegate { UpdateUi(health, svcExists, svcRunning); });
            }
            catch (Exception) { } // UI gone; next poll tick is harmless
        }

        private void UpdateUi(HealthInfo health, bool svcExists, bool svcRunning)
        {
            string status;
            if (health.ApiUp)
            {
                // Running=2, Total=3 gives "2 of 3 servers running"; Total=1 drops the "s";
                // Total=-1, not reported, gives "Dashboard is up".
                string servers = health.Total >= 0
                    ? (health.Total == 0 ? "No game servers yet" :
                       string.Format("{0} of {1} server{2} running",
                           health.Running, health.Total, health.Total == 1 ? "" : "s"))
                    : "Dashboard is up";
                // With version "1.4" the row reads "2 of 3 servers running · v1.4".
                status = health.Version.Length > 0
                    ? string.Format("{0} · v{1}", servers, health.Version)
                    : servers;
            }
            else if (svcExists && !svcRunning)
            {
                // API down while the service is installed but neither running nor start-pending.
                status = "OverWarden service is stopped";
            }
            else if (svcExists)
            {
                status = "Starting…"; // service is up but the API hasn't bound yet
            }
            else
            {
                // API down and the service is absent or could not be queried.
                status = "API not reachable";
            }

            _statusItem.Text = status;

            // Start appears only for an installed, stopped service and Stop only for a running or
            // starting one; with no service both hide along with their separator.
            _startItem.Visible = svcExists && !svcRunning;
            _stopItem.Visible = svcExists && svcRunning;
            _serviceSep.Visible = svcExists;

            string tip = "OverWarden — " + status;
            // Capped at 63 characters to stay within NotifyIcon's tooltip length limit.
            _icon.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
        }

        // net.exe start/stop needs elevation (runas shows its UAC prompt); Hidden only
        // hides net.exe's own console, so the UAC dialog still appears. Failures are
        // swallowed: the next poll reflects the true state.
        private static void ServiceCommand(string verb)
        {
            try
            {
                // Builds e.g. "net.exe start OverWarden"; UseShellExecute must be true for the
                // runas verb to apply.
                var psi = new ProcessStartInfo("net.exe", verb + " " + ServiceName)
                {
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Verb = "runas",
                };
                // Does not wait for net.exe, so the new state shows only at a later poll.
                Process.Start(psi);
            }
            catch (System.ComponentModel.Win32Exception) { /* UAC declined */ }
            catch (Exception) { }
        }

        protected override void ExitThreadCore()
        {
            // Stops further ticks before the icon is torn down.
            _poll.Dispose();
            // Hiding before Dispose removes the icon from the notification area at once instead of
            // leaving a stale one until hovered.
            _icon.Visible = false;
            _icon.Dispose();
            base.ExitThreadCore();
        }
    }

    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // --probe: one-shot health query for plumbing verification, writes "<desc>\n".
            if (args.Length > 0 && args[0] == "--probe")
            {
                // Probe mode skips the mutex and UI, so it can run beside a tray instance.
                var probe = Health.Fetch();
                string line = probe.Describe();
                // An optional second argument names a file for the same line; write and console
                // errors are ignored so only the exit code matters.
                if (args.Length > 1)
                    try { File.WriteAllText(args[1], line + Environment.NewLine); }
                    catch (Exception) { }
                try { Console.WriteLine(line); } catch (Exception) { }
                // 0 means the API answered, 1 means it did not.
                return probe.ApiUp ? 0 : 1;
            }

            bool created;
            // The first process creates and owns the named mutex; later ones see created false and
            // exit with 0.
            using (var singleton = new Mutex(true, "OverWardenTraySingleton", out created))
            {
                if (!created) return 0; // already running

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (var ctx = new TrayContext())
                {
                    // Blocks until ExitThread runs from the Exit menu item.
                    Application.Run(ctx);
                }
                // Keeps the mutex object referenced through the whole message loop.
                GC.KeepAlive(singleton);
            }
            return 0;
        }
    }
}
