/*
 * Tracks a long build as named phases of counted items. It shows progress in a topmost WinForms
 * window on its own STA thread and rewrites a plain-text log file. Callers open it with Open,
 * report work through Phase and Item, and end with Finish or Dispose, while a two-second timer
 * refreshes both outputs between calls. Shared state is read and changed under the gate lock, and
 * the window is only updated through BeginInvoke with copied values. Ending a phase or item
 * records its time into a phase summary and a list of the 25 slowest items, and the window's stop
 * request sets a flag read through StopAsked.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace SyteNex;

internal sealed class BuildProgress : IDisposable
{
    private readonly Stopwatch all = Stopwatch.StartNew();
    private readonly Stopwatch phaseClock = new();
    private readonly Stopwatch itemClock = new();
    private readonly object gate = new();
    private readonly string logPath;
    private readonly string head;
    private readonly List<string> parts = new();
    private string phase;
    private int total;
    private int done;
    private string item = "";
    private string ending;
    private volatile bool stopAsked;
    private Thread ui;
    private volatile ProgressForm form;
    private System.Threading.Timer clock;
    /// <summary>
    /// Half of MinValue makes the first throttle test pass without overflow: elapsed 0 minus this
    /// is about 4.6e18, far above 200 or 3000, whereas MinValue itself would overflow the
    /// subtraction.
    /// </summary>
    private long lastShown = long.MinValue / 2;
    private long lastWritten = long.MinValue / 2;
    /// <summary>
    /// Each log snapshot gets the next number under gate; writtenNumber holds the highest number
    /// written, so a snapshot that reaches the file lock late cannot replace a newer one.
    /// </summary>
    private long textNumber;
    private long writtenNumber;
    private readonly object fileGate = new();
    /// <summary>
    /// Kept sorted by milliseconds, longest first, and capped at 25 entries by EndItem.
    /// </summary>
    private readonly List<KeyValuePair<double, string>> slowest = new();

    private BuildProgress(string logPath, string head)
    {
        this.logPath = logPath;
        this.head = head;
    }

    /// <summary>
    /// If the window cannot start, form stays null and the build goes on with the log alone; the
    /// first forced Write creates the log at once, and the timer first fires after 2000 ms, then
    /// every 2000 ms.
    /// </summary>
    public static BuildProgress Open(string title, string logPath, string head)
    {
        BuildProgress p = new(logPath, head);
        try { p.StartWindow(title); }
        catch (Exception) { p.form = null; }
        p.Write(true);
        try
        {
            p.clock = new System.Threading.Timer(_ => p.Beat(), null, 2000, 2000);
        }
        catch (Exception) { p.clock = null; }
        return p;
    }

    /// <summary>
    /// Runs on a timer thread, so every exception is swallowed here; the window refresh is forced,
    /// but the log write stays throttled to one per 3 seconds.
    /// </summary>
    private void Beat()
    {
        try
        {
            Show(true);
            Write(false);
        }
        catch (Exception) { }
    }

    public bool StopAsked => stopAsked;
    public string LogPath => logPath;
    public double Seconds => all.Elapsed.TotalSeconds;

    /// <summary>
    /// The previous phase is closed into its summary line before the fields are reset; a count of
    /// zero or less means an unknown total and gives a marquee bar. Show and Write take the lock
    /// themselves, so they are called after it is released.
    /// </summary>
    public void Phase(string name, int count = 0)
    {
        lock (gate)
        {
            EndPhase();
            phase = name;
            total = Math.Max(0, count);
            done = 0;
            item = "";
            phaseClock.Restart();
            itemClock.Reset();
        }
        Show(true);
        Write(true);
    }

    /// <summary>
    /// done counts items started, so during the first item done is 1; the previous item's time is
    /// recorded before the new label replaces it.
    /// </summary>
    public void Item(string label)
    {
        lock (gate)
        {
            EndItem();
            done++;
            item = label ?? "";
            itemClock.Restart();
        }
        Show(false);
        Write(false);
    }

    /// <summary>
    /// With phase null, the final log has no "Now" section, and it prints the ending status
    /// instead.
    /// </summary>
    public void Finish(string status)
    {
        StopClock();
        lock (gate)
        {
            EndPhase();
            phase = null;
            ending = status;
        }
        Write(true);
        Close();
    }

    /// <summary>
    /// If Finish already ran, ending is set and only the window is closed again; otherwise the
    /// build is finished with the status "ended".
    /// </summary>
    public void Dispose()
    {
        StopClock();
        if (ending != null)
        {
            Close();
            return;
        }
        Finish("ended");
    }

    private void StopClock()
    {
        // Taking the timer into a local and clearing the field makes a second call do nothing.
        System.Threading.Timer c = clock;
        clock = null;
        if (c == null) return;
        try { c.Dispose(); }
        catch (Exception) { }
    }

    private void EndItem()
    {
        // The item clock only runs after an Item call, so repeated EndPhase calls record an item
        // once.
        if (!itemClock.IsRunning) return;
        itemClock.Stop();
        double ms = itemClock.Elapsed.TotalMilliseconds;
        // Example: with 25 entries whose last is 12 ms, a 30 ms item is added, sorted into place
        // and the 12 ms entry removed, while a 10 ms item is ignored.
        if (slowest.Count < 25 || ms > slowest[slowest.Count - 1].Key)
        {
            slowest.Add(new KeyValuePair<double, string>(ms, phase + ": " + item));
            slowest.Sort((a, b) => b.Key.CompareTo(a.Key));
            if (slowest.Count > 25) slowest.RemoveAt(slowest.Count - 1);
        }
    }

    private void EndPhase()
    {
        // Example: phase "Walls" taking 12.0 s with 40 of 50 items gives "   12.0  Walls (40 of
        // 50, 300 ms each)"; when all 50 are done the " of 50" is left out.
        EndItem();
        if (phase == null) return;
        double s = phaseClock.Elapsed.TotalSeconds;
        string count = "";
        if (done > 0)
            count = " (" + done + (total > 0 && total != done ? " of " + total : "") + ", " + Ms(s * 1000.0 / done) + " ms each)";
        parts.Add(Sec(s) + "  " + phase + count);
        phaseClock.Reset();
    }

    private static string Sec(double s)
    {
        return s.ToString("0.0", CultureInfo.InvariantCulture).PadLeft(7);
    }

    private static string Ms(double ms)
    {
        // Below 10 ms one decimal is kept, so 4.26 gives "4.3" and 123.4 gives "123".
        return ms.ToString(ms < 10.0 ? "0.0" : "0", CultureInfo.InvariantCulture);
    }

    private static string Clock(double seconds)
    {
        // Seconds are rounded to whole ones: 65.4 gives "1:05" and 3725 gives "1:02:05"; NaN,
        // infinite or negative input gives "-".
        if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0) return "-";
        TimeSpan t = TimeSpan.FromSeconds(Math.Round(seconds));
        if (t.TotalHours >= 1)
            return ((int)t.TotalHours) + ":" + t.Minutes.ToString("00") + ":" + t.Seconds.ToString("00");
        return t.Minutes + ":" + t.Seconds.ToString("00");
    }

    private void Write(bool now)
    {
        if (logPath == null) return;
        string text;
        long number;
        lock (gate)
        {
            textNumber++;
            number = textNumber;
            long elapsed = all.ElapsedMilliseconds;
            // A forced write skips the 3000 ms throttle; the number is taken even for a skipped
            // write, which only leaves a gap.
            if (!now && elapsed - lastWritten < 3000) return;
            lastWritten = elapsed;

            StringBuilder b = new();
            b.AppendLine(head);
            b.AppendLine("Written " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + ", " + Clock(all.Elapsed.TotalSeconds) + " from the start.");
            b.AppendLine();
            b.AppendLine("The parts done (seconds):");
            foreach (string part in parts) b.AppendLine(part);
            if (phase != null)
            {
                b.AppendLine();
                b.AppendLine("Now: " + phase + (total > 0 ? ", " + done + " of " + total : done > 0 ? ", " + done : "")
                    + ", " + Clock(phaseClock.Elapsed.TotalSeconds) + " in this part");
                if (item.Length > 0)
                    b.AppendLine("     " + item + " (" + Clock(itemClock.Elapsed.TotalSeconds) + " on it)");
            }
            if (ending != null)
            {
                b.AppendLine();
                b.AppendLine(ending + " after " + Clock(all.Elapsed.TotalSeconds) + ".");
            }
            if (slowest.Count > 0)
            {
                b.AppendLine();
                b.AppendLine("The slowest elements (ms):");
                foreach (KeyValuePair<double, string> s in slowest)
                    b.AppendLine(Ms(s.Key).PadLeft(8) + "  " + s.Value);
            }
            text = b.ToString();
        }
        lock (fileGate)
        {
            // A lower number means a newer snapshot has already been written, so this stale one is
            // dropped.
            if (number < writtenNumber) return;
            writtenNumber = number;
            // The whole file is replaced each time, as UTF-8 with a byte order mark.
            try { File.WriteAllText(logPath, text, new UTF8Encoding(true)); }
            catch (Exception) { /* the log is our own file, the build goes on */ }
        }
    }

    private void StartWindow(string title)
    {
        ManualResetEventSlim ready = new(false);
        // form is set before the message loop starts, so Show and Close may see a form whose
        // handle is not created yet and check for it.
        ui = new Thread(() =>
        {
            try
            {
                ProgressForm f = new(title);
                f.StopClicked += () => { stopAsked = true; };
                f.Shown += (s, e) => ready.Set();
                form = f;
                System.Windows.Forms.Application.Run(f);
            }
            catch (Exception) { }
            finally { form = null; ready.Set(); }
        });
        ui.SetApartmentState(ApartmentState.STA);
        // A background thread does not keep the process alive if Close is never reached.
        ui.IsBackground = true;
        ui.Name = "QUADATRA progress";
        ui.Start();
        ready.Wait(5000);
    }

    private void Show(bool now)
    {
        ProgressForm f = form;
        if (f == null) return;
        string p, count, it, time;
        int max, value;
        lock (gate)
        {
            long elapsed = all.ElapsedMilliseconds;
            // Unforced refreshes are limited to one per 200 ms, so a quick run of Item calls does
            // not flood the window's message queue.
            if (!now && elapsed - lastShown < 200) return;
            lastShown = elapsed;
            double s = phaseClock.Elapsed.TotalSeconds;
            p = phase ?? "";
            max = total;
            // value stays within 0 to total; with an unknown total it is 0 and the bar shows a
            // marquee.
            value = Math.Min(done, Math.Max(total, 0));
            string left = "";
            if (total > 0)
            {
                // The estimate is the time per item so far times what is left:
                // not shown until at least a few items are counted.
                if (done >= 3 && done < total)
                    left = ", about " + Clock(s / done * (total - done)) + " left in this part";
                count = done + " of " + total + left;
            }
            else count = done > 0 ? done.ToString(CultureInfo.InvariantCulture) : "";
            it = item;
            time = Clock(all.Elapsed.TotalSeconds) + " in all";
        }
        try
        {
            if (f.IsHandleCreated && !f.IsDisposed)
                f.BeginInvoke(new Action(() => f.Set(p, max, value, count, it, time)));
        }
        catch (Exception) { }
    }

    private void Close()
    {
        ProgressForm f = form;
        // Clearing form first makes later Show and Close calls return early.
        form = null;
        if (f == null) return;
        try
        {
            if (f.IsHandleCreated && !f.IsDisposed)
                f.BeginInvoke(new Action(() => f.CloseNow()));
            // Waits up to 2 seconds for the window thread to end after the form closes.
            if (ui != null) ui.Join(2000);
        }
        catch (Exception) { }
    }

    private sealed class ProgressForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Set by CloseNow, so the program's own close passes through OnFormClosing instead of
        /// being turned into a stop request.
        /// </summary>
        private bool closing;
        public event Action StopClicked;
        private readonly System.Windows.Forms.Label part = new();
        private readonly System.Windows.Forms.ProgressBar bar = new();
        private readonly System.Windows.Forms.Label count = new();
        private readonly System.Windows.Forms.Label item = new();
        private readonly System.Windows.Forms.Label time = new();
        private readonly System.Windows.Forms.Button stop = new();

        public ProgressForm(string title)
        {
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            Text = title;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            ShowInTaskbar = true;
            TopMost = true;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Font = new System.Drawing.Font("Segoe UI", 9.0F);

            ClientSize = new System.Drawing.Size(500, 196);
            part.SetBounds(14, 12, 472, 22);
            part.Font = new System.Drawing.Font("Segoe UI", 10.0F, System.Drawing.FontStyle.Bold);
            part.AutoEllipsis = true;
            bar.SetBounds(14, 40, 472, 20);
            bar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            count.SetBounds(14, 66, 472, 20);
            count.AutoEllipsis = true;
            item.SetBounds(14, 88, 472, 20);
            item.AutoEllipsis = true;
            item.ForeColor = System.Drawing.SystemColors.GrayText;
            time.SetBounds(14, 112, 472, 20);
            stop.SetBounds(296, 148, 190, 32);
            stop.Text = "Stop (build nothing)";
            stop.Click += (s, e) => AskStop();
            Controls.AddRange(new System.Windows.Forms.Control[] { part, bar, count, item, time, stop });
        }

        private void AskStop()
        {
            try
            {
                // The button is disabled on the first request, so StopClicked is raised at most
                // once even when the window's close box is also used.
                if (!stop.Enabled) return;
                stop.Enabled = false;
                stop.Text = "Stopping...";
                Action a = StopClicked;
                if (a != null) a();
            }
            catch (Exception) { }
        }

        public void Set(string p, int max, int value, string c, string it, string t)
        {
            try { SetNow(p, max, value, c, it, t); }
            catch (Exception) { }
        }

        private void SetNow(string p, int max, int value, string c, string it, string t)
        {
            part.Text = p;
            if (max > 0)
            {
                if (bar.Style != System.Windows.Forms.ProgressBarStyle.Continuous)
                    bar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
                // Before Maximum is lowered, a Value above the new maximum is brought down to it,
                // so Value stays within the bar's range.
                if (bar.Value > max) bar.Value = max < bar.Maximum ? max : bar.Value;
                bar.Maximum = max;
                bar.Value = Math.Max(0, Math.Min(max, value));
            }
            else if (bar.Style != System.Windows.Forms.ProgressBarStyle.Marquee)
            {
                bar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
                bar.MarqueeAnimationSpeed = 30;
            }
            count.Text = c;
            item.Text = it;
            time.Text = t;
        }

        public void CloseNow()
        {
            try
            {
                closing = true;
                Close();
            }
            catch (Exception) { }
        }

        protected override void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e)
        {
            // Closing the window by hand asks the build to stop instead.
            if (!closing && e.CloseReason == System.Windows.Forms.CloseReason.UserClosing)
            {
                e.Cancel = true;
                AskStop();
                return;
            }
            // Closes with any other reason, such as the program's own CloseNow, go ahead as usual.
            base.OnFormClosing(e);
        }
    }
}
