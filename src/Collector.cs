/*
 * Captures live speech-recognition text from another process's voice floating window through UI
 * Automation and hands changed text to a local bridge for syncing to a page. A target element
 * comes from auto-detection (RestoreTarget, run on Shown and by the 2-second reconnect timer) or
 * from the element under the cursor (PickText). Begin then subscribes to automation change events
 * and starts a 500 ms poll; both lead into Sample, which reads off the UI thread with a timeout
 * and an OCR fallback. Sample stops and drops the target after repeated empty reads, so the
 * reconnect search can find it again. The generation and findGeneration counters let late
 * callbacks and searches see that they are stale and discard their results. The static readers
 * walk the automation tree breadth-first with node and child caps, and BuildAssistAccounts builds
 * a separate panel that polls identity records for three account slots.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Automation;

public class Collector : Form {
    /// <summary>
    /// status is a CollectorStatusLabel; the constructor sets its Observed callback, and the
    /// connection badge timing depends on the text written here.
    /// </summary>
    readonly Label status = new CollectorStatusLabel(), target = new Label();
    readonly CheckBox sync = new CheckBox();
    LocalBridge bridge;
    readonly Button pick = new CollectorButton(), start = new CollectorButton(), stop = new CollectorButton(), detect = new CollectorButton();
    readonly Timer timer = new Timer();
    /// <summary>
    /// The automation element being captured; null means no target, and Begin then starts a search
    /// instead of capturing.
    /// </summary>
    AutomationElement selected;
    /// <summary>
    /// Remembered target loaded from and saved through TargetMemory; RestoreTarget tries it before
    /// a fresh detection, and the detect button clears it to force a new search.
    /// </summary>
    TargetMemory memory;
    /// <summary>
    /// Fires every 2 s while auto-detection is wanted; each tick retries the bridge and then
    /// RestoreTarget, which returns at once while capture is running.
    /// </summary>
    readonly Timer reconnect = new Timer();
    /// <summary>
    /// finding blocks overlapping searches; autoFind must be true for a search to start or for its
    /// result to be applied.
    /// </summary>
    bool finding, autoFind;
    /// <summary>
    /// Incremented by stop, detect, pick and close, so a search already on the thread pool sees a
    /// changed value and drops its result.
    /// </summary>
    int findGeneration;
    /// <summary>
    /// busy marks a Sample in flight; pendingRead records a change event that arrived meanwhile, so
    /// Sample's finally reads once more.
    /// </summary>
    bool running, busy, picking, pendingRead;
    /// <summary>
    /// These delegates are kept with the watched element because removing a handler needs the same
    /// element and delegate instances.
    /// </summary>
    AutomationEventHandler textChanged;
    AutomationPropertyChangedEventHandler valueChanged;
    AutomationElement watched;
    /// <summary>
    /// Incremented by both Begin and Stop; Watch closures and Sample capture it, so work from an
    /// earlier run is ignored.
    /// </summary>
    int generation;
    /// <summary>
    /// Last text handed to the bridge; reset to empty by Begin and by empty reads, so the next real
    /// read is published even if unchanged.
    /// </summary>
    string lastText = "";
    /// <summary>
    /// Consecutive blank or app-name reads; the fourth in a row stops capture and clears the
    /// target.
    /// </summary>
    int emptyReads;

    /// <summary>
    /// Called first in Main, before any window exists, so the whole process runs DPI aware.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    /// <summary>
    /// Live mode: with no preview accounts, the constructor creates the bridge at once and the
    /// account panel uses port 18766.
    /// </summary>
    public Collector() : this(null) {}

    /// <summary>
    /// A non-null previewAccounts skips eager bridge creation and gives the account panel port 0.
    /// </summary>
    public Collector(AssistAccounts previewAccounts) {
        Text = "机鉴直播助手 1.44（综合版1.17）";
        ClientSize = new Size(1280, 760); MinimumSize = new Size(1060, 790); DoubleBuffered = true;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = CollectorTheme.Background; ForeColor = CollectorTheme.Text; Font = CollectorTheme.Ui(10);
        AutoScaleMode = AutoScaleMode.Dpi;

        // Four rows: a 72 px header, a 286 px work area, the account panel filling the rest, and a
        // 32 px footer note.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(28, 20, 28, 14), ColumnCount = 1, RowCount = 4, Margin = Padding.Empty };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 72)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 286)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        Controls.Add(root);
        var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, Margin = Padding.Empty };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 52)); header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190)); header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 126));
        root.Controls.Add(header, 0, 0);
        header.Controls.Add(new CollectorMark { Margin = new Padding(0, 3, 0, 0) }, 0, 0);
        var titles = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Margin = Padding.Empty };
        titles.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        titles.Controls.Add(new Label { Text = "机鉴直播助手", Font = CollectorTheme.Ui(13, true), Dock = DockStyle.Fill, Margin = Padding.Empty }, 0, 0);
        titles.Controls.Add(new Label { Text = "输入法采集  ·  独立账号  ·  直播助阵", Font = CollectorTheme.Ui(8.5f), ForeColor = CollectorTheme.Muted, Dock = DockStyle.Fill, Margin = Padding.Empty }, 0, 1);
        header.Controls.Add(titles, 1, 0);
        var connectionBadge = new CollectorBadge { Name = "connectionBadge", Text = "等待输入法连接", Font = CollectorTheme.Ui(8.5f), Dock = DockStyle.Top, Height = 40, Margin = new Padding(0, 0, 12, 0) };
        header.Controls.Add(connectionBadge, 2, 0);
        header.Controls.Add(new Label { Text = "WINDOWS · 工作台", ForeColor = CollectorTheme.Muted, Font = CollectorTheme.Mono(8), TextAlign = ContentAlignment.TopRight, Dock = DockStyle.Fill, Padding = new Padding(0, 12, 0, 0) }, 3, 0);
        var work = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        work.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35)); work.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65));
        root.Controls.Add(work, 0, 1);

        var actions = new CollectorSurface { Name = "captureActions", Dock = DockStyle.Fill, Padding = new Padding(20, 16, 20, 14), ColumnCount = 1, RowCount = 6, Margin = new Padding(0, 0, 18, 0) };
        // Fixed heights for the first five of the six action rows; the sixth row, holding sync and
        // diagnostics, takes the remaining space.
        foreach (int h in new[] { 28, 40, 43, 53, 32 }) actions.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
        actions.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        work.Controls.Add(actions, 0, 0);
        actions.Controls.Add(new Label { Text = "输入法连接", Font = CollectorTheme.Ui(11, true), Dock = DockStyle.Fill, Margin = Padding.Empty }, 0, 0);
        actions.Controls.Add(new Label { Text = "开启微信语音后自动检测；也可框选悬浮窗文字。", Font = CollectorTheme.Ui(8.5f), ForeColor = CollectorTheme.Muted, Dock = DockStyle.Fill, Margin = Padding.Empty }, 0, 1);
        var modePanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0, 0, 0, 8), BackColor = CollectorTheme.Background, Padding = new Padding(3) };
        modePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        modePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        detect.Text = "自动检测";
        pick.Text = "悬浮文字选词";
        foreach (var m in new[] { detect, pick }) { m.Dock = DockStyle.Fill; m.Margin = Padding.Empty; m.Font = CollectorTheme.Ui(9); m.ForeColor = CollectorTheme.Text; m.BackColor = CollectorTheme.Background; }
        modePanel.Controls.Add(detect, 0, 0);
        modePanel.Controls.Add(pick, 1, 0);
        actions.Controls.Add(modePanel, 0, 2);
        // Only recolors the two mode buttons. The capture behavior comes from the separate Click
        // handlers added later, which run after this one because they subscribe later.
        Action<bool> setMode = auto => {
            detect.BackColor = auto ? Color.FromArgb(25, 25, 31) : CollectorTheme.Background;
            pick.BackColor = auto ? CollectorTheme.Background : Color.FromArgb(25, 25, 31);
            detect.Invalidate(); pick.Invalidate();
        };
        setMode(true);
        detect.Click += (s, e) => setMode(true);
        pick.Click += (s, e) => setMode(false);
        var primary = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0, 0, 0, 8) };
        primary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70)); primary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
        start.Text = "开始采集"; stop.Text = "停止采集";
        foreach (var b in new[] { start, stop }) { b.Dock = DockStyle.Fill; b.Font = CollectorTheme.Ui(9); b.ForeColor = CollectorTheme.Text; }
        start.Margin = new Padding(0, 0, 10, 0); start.BackColor = CollectorTheme.Accent; start.ForeColor = Color.White;
        stop.Margin = Padding.Empty; stop.BackColor = CollectorTheme.Surface;
        primary.Controls.Add(start, 0, 0); primary.Controls.Add(stop, 1, 0);
        actions.Controls.Add(primary, 0, 3);
        target.Text = "采集目标 · 自动检测，等待连接"; target.ForeColor = CollectorTheme.Muted; target.Font = CollectorTheme.Ui(8); target.Dock = DockStyle.Fill; target.AutoEllipsis = true;
        target.Margin = Padding.Empty;
        actions.Controls.Add(target, 0, 4);
        var syncRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        syncRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); syncRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 88));
        sync.Text = "自动同步报价页"; sync.Checked = true; sync.AutoSize = true; sync.Font = CollectorTheme.Ui(8.5f); sync.Anchor = AnchorStyles.Left; sync.Margin = Padding.Empty;
        syncRow.Controls.Add(sync, 0, 0);
        var diagnostic = new CollectorButton { Text = "导出诊断", Dock = DockStyle.Fill, Margin = Padding.Empty, Font = CollectorTheme.Ui(8.5f), BackColor = CollectorTheme.Surface, ForeColor = CollectorTheme.Muted };
        syncRow.Controls.Add(diagnostic, 1, 0);
        // Ignored while a pick countdown runs. It waits five seconds, then reads the element under
        // the cursor; no click is needed, so focus stays on the other window.
        diagnostic.Click += async (s,e)=>{ if (picking) return; diagnostic.Enabled=false;
            try {
                // Returns without touching controls if the form is closed during the countdown;
                // finally checks IsDisposed for the same reason.
                for (int i=5;i>0;i--) { status.Text="诊断：把鼠标移到绿色框的话术文字上，"+i+"秒后读取，不用点击。"; await Task.Delay(1000); if (IsDisposed) return; }
                var pt = Cursor.Position; var element = AutomationElement.FromPoint(new System.Windows.Point(pt.X, pt.Y));
                // Rejects elements that belong to this process, so the report describes the other
                // window and not the collector.
                if (element.Current.ProcessId == Process.GetCurrentProcess().Id) throw new Exception("请指向微信语音文字，不要选采集软件。");
                var buildTask = Task.Run(() => VoiceDiagnostics.Build(element));
                // The report build cannot be cancelled, so after 8 s it is left running; the
                // continuation reads its Exception so that a later failure is observed. Nothing is
                // saved in that case.
                if (await Task.WhenAny(buildTask, Task.Delay(8000)) != buildTask) { buildTask.ContinueWith(t => { var ignored = t.Exception; }); throw new Exception("诊断读取超时，未保存文件。"); }
                string report = await buildTask;
                // The file is written only if the user confirms the dialog, as UTF-8 without a
                // byte order mark.
                using (var dialog = new SaveFileDialog { Title = "保存诊断文件（请检查内容后再分享）", Filter = "文本文件|*.txt", FileName = "微信语音框诊断.txt" }) {
                    if (dialog.ShowDialog(this) == DialogResult.OK) { File.WriteAllText(dialog.FileName, report, new UTF8Encoding(false)); status.Text="诊断文件已保存；含所选框当前话术，请检查后发给我。"; }
                }
            } catch(Exception ex) { status.Text=ex.Message; } finally { if (!IsDisposed) diagnostic.Enabled=true; } };
        actions.Controls.Add(syncRow, 0, 5);

        var captureStatus = new CollectorSurface { Name = "captureStatus", Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(20, 16, 20, 18), Margin = Padding.Empty };
        captureStatus.RowStyles.Add(new RowStyle(SizeType.Absolute, 30)); captureStatus.RowStyles.Add(new RowStyle(SizeType.Absolute, 28)); captureStatus.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var recordRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        recordRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); recordRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        recordRow.Controls.Add(new Label { Text = "实时采集文字", Font = CollectorTheme.Ui(11, true), Dock = DockStyle.Fill, Margin = Padding.Empty }, 0, 0);
        var rec = new Label { Name = "captureRec", Text = "● REC 00:00:00", Font = CollectorTheme.Mono(8.5f), ForeColor = CollectorTheme.Muted, Dock = DockStyle.Fill, TextAlign = ContentAlignment.TopRight, Margin = new Padding(0, 2, 0, 0) };
        recordRow.Controls.Add(rec, 1, 0);
        captureStatus.Controls.Add(recordRow, 0, 0);
        captureStatus.Controls.Add(new Label { Text = "实时显示当前识别文字与同步提示", Font = CollectorTheme.Ui(8), ForeColor = CollectorTheme.Muted, Dock = DockStyle.Fill, Margin = Padding.Empty }, 0, 1);
        status.Name = "captureLog";
        status.Dock = DockStyle.Fill;
        status.BackColor = CollectorTheme.Background; status.ForeColor = CollectorTheme.Text; status.Margin = Padding.Empty;
        status.Font = CollectorTheme.Ui(9);
        captureStatus.Controls.Add(status, 0, 2);
        work.Controls.Add(captureStatus, 1, 0);
        // UTC ticks of the last successful capture. The status label reports every text it shows,
        // and only the two prefixes Sample writes after a read update this value.
        long lastRead = 0;
        ((CollectorStatusLabel)status).Observed = text => { if (text.StartsWith("采集内容 · ") || text.StartsWith("局部OCR · ")) lastRead = DateTime.UtcNow.Ticks; };
        status.Text = "软件已就绪，等待连接微信输入法语音文字。";
        // In preview mode the bridge is not created here, but Shown and the sync checkbox can
        // still create it later through EnsureBridge.
        if (previewAccounts == null) EnsureBridge();
        // Toggling sync turns publishing on only while capture runs and the box is checked, and it
        // re-sends lastText so the page catches up without waiting for a change.
        sync.CheckedChanged += (s,e)=>{ if (EnsureBridge()) { bridge.Enable(running && sync.Checked); if (running && sync.Checked) bridge.Publish(lastText, "控件"); } };
        // Replaces the padding and font set for status earlier in the constructor.
        status.Padding = new Padding(14); status.Font = CollectorTheme.Ui(12);
        root.Controls.Add(BuildAssistAccounts(previewAccounts ?? new AssistAccounts(), previewAccounts == null ? 18766 : 0), 0, 2);
        root.Controls.Add(new Label { Text = "插件已内置，账号环境独立保存。报价与发送结果以网页实际显示为准。", Font = CollectorTheme.Ui(8f), ForeColor = CollectorTheme.Muted, Dock = DockStyle.Fill, Padding = new Padding(0, 9, 0, 0), Margin = Padding.Empty }, 0, 3);
        // The ticker compares running with wasRunning to find edges. A false-to-true edge restarts
        // the clock and a true-to-false edge freezes it, so REC time counts the current run and
        // holds after stop.
        var elapsed = new Stopwatch(); bool wasRunning = false;
        var uiTicker = new Timer { Interval = 250 };
        uiTicker.Tick += (s, e) => {
            if (running && !wasRunning) elapsed.Restart();
            if (!running && wasRunning) elapsed.Stop();
            wasRunning = running;
            // Connected needs capture running, a target and a capture under 3 s old. While
            // lastRead is still 0 it maps to year 1, so the difference is huge and the badge shows
            // not connected.
            bool connected = running && selected != null && DateTime.UtcNow - new DateTime(lastRead, DateTimeKind.Utc) < TimeSpan.FromSeconds(3);
            connectionBadge.Connected = connected;
            connectionBadge.Text = connected ? "微信输入法已连接" : (running ? "等待语音文字" : "等待输入法连接");
            connectionBadge.Invalidate();
            rec.Text = (running ? "● REC " : "REC ") + elapsed.Elapsed.ToString(@"hh\:mm\:ss");
            rec.ForeColor = running ? Color.FromArgb(224, 83, 100) : CollectorTheme.Muted;
        };
        // The ticker starts only once a handle exists and is disposed with the layout.
        root.HandleCreated += (s,e)=>uiTicker.Start(); root.Disposed += (s,e)=>uiTicker.Dispose();

        // pick has two Click handlers: setMode(false) recolors first, then PickText runs.
        pick.Click += async (s,e)=>await PickText();
        stop.Enabled=false;
        start.Click += (s,e)=>Begin();
        // Manual stop also turns off auto-detection and invalidates any search in flight, so a
        // late search result cannot restart capture.
        stop.Click += (s,e)=>{ autoFind=false; findGeneration++; reconnect.Stop(); Stop(); };
        // Clears both the target and the memory, so the next RestoreTarget runs a fresh
        // AutoTargetDetector.Find instead of reusing the remembered element.
        detect.Click += async (s,e)=>{ if (picking) return; Stop(); selected=null; memory=null; autoFind=true; findGeneration++; reconnect.Start(); stop.Enabled=true;
            await RestoreTarget(); };
        // Loaded before Shown fires, so the first RestoreTarget already sees it.
        memory = TargetMemory.Load();
        reconnect.Interval = 2000;
        // If the bridge cannot be created, no search runs on that tick; the next tick 2 s later
        // retries both.
        reconnect.Tick += async (s,e) => { if (!EnsureBridge()) return; await RestoreTarget(); };
        // Auto-detection starts only once the form is shown, and only if the bridge is available.
        Shown += async (s,e)=>{ autoFind=true; reconnect.Start(); stop.Enabled=true; if (EnsureBridge()) await RestoreTarget(); };
        // Fallback poll every 500 ms for controls that raise no change events; Sample returns at
        // once while another read is busy.
        timer.Interval = 500; timer.Tick += async (s,e)=>await Sample();
        // Stops searching and capture before disposing the bridge, so nothing publishes to a
        // disposed bridge during shutdown.
        FormClosing += (s,e)=>{ autoFind=false; findGeneration++; reconnect.Stop(); Stop(); if (bridge != null) bridge.Dispose(); };
    }

    /// <summary>
    /// Defaults: a new AssistAccounts, port 18766 and no log callback.
    /// </summary>
    public static Control BuildAssistAccounts() { return BuildAssistAccounts(new AssistAccounts(), 18766, null); }
    public static Control BuildAssistAccounts(AssistAccounts manager, int port) { return BuildAssistAccounts(manager, port, null); }
    /// <summary>
    /// Builds the three-slot account panel. A refresh runs once when the handle is created and then
    /// every second. It starts the identity service on the port, takes one snapshot of each slot's
    /// nickname and time, and compares later reads with that snapshot; an optional log receives
    /// state changes and Open results.
    /// </summary>
    public static Control BuildAssistAccounts(AssistAccounts manager, int port, Action<string> log) {
        var box = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = new Padding(0, 18, 0, 0) };
        box.RowStyles.Add(new RowStyle(SizeType.Absolute, 34)); box.RowStyles.Add(new RowStyle(SizeType.Absolute, 216)); box.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        box.Controls.Add(new Label { Text = "助阵账号     3 个独立环境", Font = CollectorTheme.Ui(10, true), Dock = DockStyle.Fill, Margin = Padding.Empty }, 0, 0);
        var list = new CollectorSurface { Name = "accountList", Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(1), Margin = Padding.Empty };
        box.Controls.Add(list, 0, 1);
        var hint = new Label { Text = "插件已内置，账号环境独立保存；绿灯表示最近核对到登录，不代表发言成功。", Dock = DockStyle.Fill, ForeColor = CollectorTheme.Muted, Font = CollectorTheme.Ui(8f), Margin = new Padding(0, 7, 0, 0), AutoEllipsis = true };
        box.Controls.Add(hint, 0, 2);
        var labels = new Label[3]; var times = new Label[3]; var states = new Label[3]; var buttons = new Button[3];
        // Arrays are indexed 0–2 for slots 1–3. opening keeps refresh from re-enabling the buttons
        // while an Open is running.
        var initial = new string[3]; var initialAt = new string[3]; var previous = new string[3]; var tips = new ToolTip(); bool initialized = false; bool opening = false;
        Action refresh = () => {
            try {
                // Called on every refresh. If it or a Read throws, the catch disables the buttons
                // and shows the error; a later successful refresh re-enables them unless an Open
                // is in progress.
                manager.StartIdentity(port);
                if (!opening) foreach (var item in buttons) item.Enabled = true;
                // The snapshot is taken only once; if a Read throws first, initialized stays false
                // and the snapshot is retried on the next tick.
                if (!initialized) { for (int j = 0; j < 3; j++) { var record = manager.Identity.Read(j + 1); initial[j] = record.nickname; initialAt[j] = record.at; } initialized = true; }
                for (int i = 0; i < 3; i++) {
                    var r = manager.Identity.Read(i + 1); bool fresh = manager.Identity.IsFresh(i + 1);
                    // The label keeps the snapshot nickname. For example, with snapshot "A" and a
                    // current read "B", the label shows A, the state warns in amber, the tooltip
                    // adds "本次读到：B" and the time shown is the snapshot time.
                    string current = string.IsNullOrEmpty(initial[i]) ? r.nickname : initial[i];
                    bool mismatch = !string.IsNullOrEmpty(initial[i]) && r.nickname != initial[i];
                    labels[i].Text = "上次登录：" + (string.IsNullOrEmpty(current) ? "尚未确认" : current);
                    string showAt = mismatch ? initialAt[i] : r.at;
                    // The stored time is parsed round-trip and shown in local time; an empty or
                    // unparsable value shows the not-yet-confirmed text.
                    DateTime loginTime; times[i].Text = "上次确认\n" + (DateTime.TryParse(showAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out loginTime) ? loginTime.ToLocalTime().ToString("MM-dd HH:mm:ss") : "尚未确认");
                    states[i].Text = mismatch ? "● 本次昵称不同，请核对" : (fresh ? "● 已核对登录" : "● 未连接／核对超时");
                    states[i].ForeColor = mismatch ? Color.FromArgb(220,174,96) : (fresh ? CollectorTheme.Green : CollectorTheme.Muted);
                    tips.SetToolTip(labels[i], labels[i].Text + (mismatch ? "\n本次读到：" + r.nickname : ""));
                    tips.SetToolTip(states[i], fresh ? "最近30秒核对到登录账号，不代表发送成功" : "历史记录保留，当前登录尚未确认");
                    // Logs only when a slot's state text changes. previous is null on the first
                    // pass, so initial states are not logged.
                    if (previous[i] != null && previous[i] != states[i].Text && log != null) log("账号 " + (i+1) + " · " + states[i].Text.Replace("● ", ""));
                    previous[i] = states[i].Text;
                }
            } catch (Exception ex) { hint.Text = "昵称状态未连接：" + ex.Message; foreach (var item in buttons) item.Enabled = false; }
        };
        var poll = new Timer { Interval = 1000 }; poll.Tick += (s,e)=>refresh();
        // Disposing the panel stops polling, frees the tooltips and stops the identity service.
        box.HandleCreated += (s,e)=>{ refresh(); poll.Start(); }; box.Disposed += (s,e)=>{ poll.Dispose(); tips.Dispose(); manager.StopIdentity(); };

        for (int i = 0; i < 3; i++) {
            // A new local is declared each iteration, so each button's closure opens its own slot
            // rather than the final loop value.
            int slot = i + 1;
            list.RowStyles.Add(new RowStyle(SizeType.Percent, 100.0f/3));
            // Only the first two rows draw a separator.
            var row = new CollectorAccountRow { Name = "accountRow"+slot, Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 1, Padding = new Padding(16, 10, 16, 10), Margin = Padding.Empty, Separator = i < 2 };
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 32)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 108));
            list.Controls.Add(row, 0, i);
            row.Controls.Add(new Label { Text = "0"+slot, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = CollectorTheme.Muted, Font = CollectorTheme.Mono(9), Margin = Padding.Empty }, 0, 0);
            var texts = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
            texts.RowStyles.Add(new RowStyle(SizeType.Percent,50)); texts.RowStyles.Add(new RowStyle(SizeType.Percent,50));
            row.Controls.Add(texts, 1, 0);
            texts.Controls.Add(new Label { Text = "账号 "+slot+" · 独立环境", Dock = DockStyle.Fill, Font = CollectorTheme.Ui(9), Margin = Padding.Empty }, 0, 0);
            labels[i] = new Label { Name = "lastAccount"+slot, Text = "上次登录：尚未确认", Dock = DockStyle.Fill, AutoEllipsis = true, ForeColor = CollectorTheme.Muted, Font = CollectorTheme.Ui(8), Margin = Padding.Empty };
            texts.Controls.Add(labels[i], 0, 1);
            times[i] = new Label { Name = "accountTime" + slot, Text = "上次确认\n尚未确认", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = CollectorTheme.Muted, Font = CollectorTheme.Mono(8), Margin = Padding.Empty }; row.Controls.Add(times[i], 2, 0);
            states[i] = new Label { Name = "accountState"+slot, Text = "● 未连接／核对超时", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = CollectorTheme.Muted, Font = CollectorTheme.Ui(8), Margin = Padding.Empty, AutoEllipsis = true }; row.Controls.Add(states[i], 3, 0);
            var button = new CollectorButton { Text = "打开账号 "+slot, Anchor = AnchorStyles.Left | AnchorStyles.Right, Height = 34, Margin = Padding.Empty, ForeColor = CollectorTheme.Text, Font = CollectorTheme.Ui(8.5f) };
            buttons[i] = button;
            row.Controls.Add(button, 4, 0);
            // All three buttons are disabled while manager.Open runs on the thread pool, so two
            // opens cannot overlap.
            button.Click += async (s,e)=>{ opening = true; foreach (var item in buttons) item.Enabled = false; hint.Text="正在准备独立账号 "+slot+"…";
                // The panel may be disposed while Open runs, so this checks before touching any
                // control.
                try { await Task.Run(() => manager.Open(slot)); if (box.IsDisposed) return; hint.Text = "已打开账号 "+slot+"，请核对历史昵称并等待登录状态更新。"; if (log != null) log("账号 " + slot + " · 已打开独立环境，等待登录核对"); }
                catch (Exception ex) { if (!box.IsDisposed) { hint.Text = ex.Message; if (log != null) log("账号 " + slot + " · " + ex.Message); } }
                finally { opening=false; if(!box.IsDisposed) foreach(var item in buttons) item.Enabled=true; }
            };
        }
        return box;
    }

    /// <summary>
    /// Creates the bridge lazily. On failure bridge stays null and false is returned, so the
    /// reconnect tick and the next Sample with sync on try again. A new bridge gets the current
    /// enable state and the last text.
    /// </summary>
    bool EnsureBridge() {
        if (bridge != null) return true;
        // A port-in-use socket error gets its own message; any other failure gets a generic retry
        // message.
        try { bridge = new LocalBridge(); bridge.Enable(running && sync.Checked); if (running && sync.Checked) bridge.Publish(lastText, "控件"); status.Text = "本机同步连接已恢复。"; return true; }
        catch (System.Net.Sockets.SocketException ex) { status.Text = ex.SocketErrorCode == System.Net.Sockets.SocketError.AddressAlreadyInUse ? "同步端口18765被占用：请关闭其他旧版采集软件；本工具每2秒自动重试，勾选无需重置。" : "本机同步暂不可用，将自动重试：" + ex.Message; return false; }
        catch (Exception ex) { status.Text = "本机同步连接失败，将自动重试：" + ex.Message; return false; }
    }

    /// <summary>
    /// Returns at once unless auto-detection is on and no search, pick or capture is active. The
    /// findGeneration taken here is compared after the await, so stop, detect, pick or close during
    /// the search discards the result.
    /// </summary>
    async Task RestoreTarget() {
        if (!autoFind || finding || picking || running) return;
        finding = true; int version = findGeneration;
        try {
            // The remembered element is resolved first; if memory is null or does not resolve to a
            // speech area, a full AutoTargetDetector.Find runs instead.
            var result = await Task.Run(() => { var resolved = memory == null ? null : AutoTargetDetector.ResolveSpeechTarget(memory.Find()); return resolved != null ? new AutoTargetDetector.Result { Element = resolved, Message = "已核对记忆目标的语音区域" } : AutoTargetDetector.Find(); });
            if (!autoFind || version != findGeneration || IsDisposed) return;
            status.Text = result.Message;
            if (result.Element != null) {
                // Every result, including a remembered one, goes through ResolveSpeechTarget
                // again; a null result leaves the target unset and does not begin capture.
                selected = AutoTargetDetector.ResolveSpeechTarget(result.Element);
                if (selected == null) { status.Text = "目标不是完整语音区域，请选择上方话术。"; return; }
                // A failed save is ignored; memory keeps its previous value and capture still
                // begins.
                target.Text = result.Message; try { memory = TargetMemory.Save(selected); } catch { }
                Begin();
            }
        } catch { if (!IsDisposed && autoFind && version == findGeneration) status.Text = "暂未找到语音目标，等待重试；手动选择仍可用。"; }
        finally { finding = false; }
    }

    /// <summary>
    /// Incrementing generation makes in-flight Samples and queued change callbacks drop their
    /// results. It also removes the event handlers and turns bridge publishing off. Callers that
    /// need a different message set status after calling this.
    /// </summary>
    void Stop() { running=false; generation++; pendingRead=false; timer.Stop(); Unwatch(); start.Enabled=true; stop.Enabled=false; if (bridge!=null) bridge.Enable(false); status.Text="已停止采集和同步。"; }

    /// <summary>
    /// Called from UI Automation event threads. The work is moved to the UI thread with
    /// BeginInvoke, and a handle that disappears between the check and the call raises
    /// InvalidOperationException, which is ignored.
    /// </summary>
    void Changed(int version) { try { if (IsDisposed || !IsHandleCreated) return; BeginInvoke((Action)(() => {
        if (!running || version != generation) return;
        // While a read is busy the event only sets pendingRead, so any number of events during one
        // read cause a single extra read.
        if (busy) pendingRead = true; else { var ignored = Sample(); }
    })); } catch (InvalidOperationException) {} }

    /// <summary>
    /// Subscribes to text-changed events and Value or Name property changes anywhere under the
    /// target. The closures keep the generation from subscribe time. A failed subscription is
    /// ignored because the 500 ms poll still reads.
    /// </summary>
    void Watch() {
        watched = selected;
        int version = generation;
        textChanged = (s,e) => Changed(version);
        valueChanged = (s,e) => Changed(version);
        try { Automation.AddAutomationEventHandler(TextPattern.TextChangedEvent, watched, TreeScope.Subtree, textChanged); } catch {}
        try { Automation.AddAutomationPropertyChangedEventHandler(watched, TreeScope.Subtree, valueChanged, new[] { ValuePattern.ValueProperty, AutomationElement.NameProperty }); } catch {}
    }

    /// <summary>
    /// No-op when nothing is watched. The handlers are removed from the same element they were
    /// added to, with the same delegates.
    /// </summary>
    void Unwatch() {
        if (watched == null) return;
        try { Automation.RemoveAutomationEventHandler(TextPattern.TextChangedEvent, watched, textChanged); } catch {}
        try { Automation.RemoveAutomationPropertyChangedEventHandler(watched, valueChanged); } catch {}
        watched = null;
    }

    /// <summary>
    /// Cancels auto-detection and capture first, so a search cannot replace the element picked
    /// here. Then it counts down five seconds and resolves the speech area from the element under
    /// the cursor.
    /// </summary>
    async Task PickText() {
        if (picking) return;
        autoFind=false; findGeneration++; reconnect.Stop(); Stop(); picking=true; pick.Enabled=false;
        try {
            for (int i=5;i>0;i--) { status.Text="请把鼠标移到语音悬浮窗文字上，"+i+" 秒后自动选取（不用点击）。"; await Task.Delay(1000); if (IsDisposed) return; }
            var pt = Cursor.Position; var leaf = AutomationElement.FromPoint(new System.Windows.Point(pt.X, pt.Y));
            if (leaf.Current.ProcessId == Process.GetCurrentProcess().Id) throw new Exception("请选微信输入法悬浮窗，不要选本工具窗口。");
            // Resolving walks the automation tree, so it runs on the thread pool to keep the UI
            // responsive.
            selected = await Task.Run(() => AutoTargetDetector.ResolveSpeechTarget(leaf));
            if (selected == null) throw new Exception("未找到完整语音区域，请开启语音并把鼠标放到话术文字上。");
            // A saved target turns auto reconnection back on. If saving fails, auto-detection
            // stays off and this pick is used only for the current session.
            try { memory=TargetMemory.Save(selected); autoFind=true; reconnect.Start(); target.Text="已记住微信输入法语音区域"; }
            catch { memory=null; autoFind=false; target.Text="本次可采集；目标未保存，下次需重新选择"; }
            // On any error the target is cleared and auto-detection resumes. The finally starts
            // capture only when the form is alive and a target was resolved; a close during the
            // countdown skips both.
            status.Text="已选取完整语音区域，开始采集；请核对网页输入框。"; } catch(Exception ex) { selected=null; autoFind=true; reconnect.Start(); status.Text=ex.Message; } finally { picking=false; if(!IsDisposed) { pick.Enabled=true; if(selected!=null) Begin(); } }
    }

    /// <summary>
    /// Without a target this starts the auto search and returns. With a target it increments
    /// generation, clears lastText so the first read is published, subscribes to events, starts the
    /// poll and reads once immediately.
    /// </summary>
    void Begin() { if (picking || running) return; if (selected==null) { autoFind=true; reconnect.Start(); stop.Enabled=true; var ignored = RestoreTarget(); } else { autoFind=true; reconnect.Start(); running=true; generation++; lastText=""; start.Enabled=false; stop.Enabled=true; if (bridge != null) bridge.Enable(sync.Checked); Watch(); timer.Start(); status.Text="文字变化通知立即采集；0.5秒检查兜底。不抢输入焦点。"; var ignored = Sample(); } }

    /// <summary>
    /// Skips when idle or already reading, or when sync is on and the bridge cannot be created.
    /// generation and the element are captured before the await so results can be matched to this
    /// run.
    /// </summary>
    async Task Sample() { if (!running || busy || (sync.Checked && !EnsureBridge())) return; busy=true; int version=generation; var element=selected;
        try { bool ocr = false; var readTask = Task.Run(() => { string read = ReadText(element); if (string.IsNullOrWhiteSpace(read) && QtSpeechOcr.Supports(element)) { ocr = true; return QtSpeechOcr.Read(element); } return read; });
            // A hung automation call cannot be cancelled. Capture stops without waiting for it, and
            // the orphaned task's exception is observed so it is not left unobserved.
            if (await Task.WhenAny(readTask, Task.Delay(6000)) != readTask) { Stop(); status.Text="控件读取超时，请重新选择；持续无响应时重开工具。"; var ignored = readTask.ContinueWith(t => { var unused = t.Exception; }); return; }
            // Stop or a new Begin during the read changes generation, and the result is then
            // dropped.
            string text=await readTask; if (!running || version != generation || IsDisposed) return;
            // Blank or app-name text clears the page once by publishing an empty string. Reads one
            // to three show a hint; the fourth resets the counter, stops and clears the target,
            // and the still-running reconnect timer then searches again.
            if (string.IsNullOrWhiteSpace(text) || IsMetadataText(text)) {
                if (lastText != "") { lastText = ""; if (bridge!=null && sync.Checked) bridge.Publish("", "控件"); }
                if (++emptyReads < 4) status.Text="未读取到真实话术；请重新选择悬浮框文字，不选窗口或麦克风。";
                else { emptyReads = 0; Stop(); selected = null; status.Text="文字区域已变化或暂无话术，正在重新寻找；也可手动选择。"; }
                return;
            } emptyReads=0;
            // Publishes only when the text changes, tagged with whether it came from OCR or from
            // the control.
            if (text!=lastText) { lastText=text; if (bridge!=null && sync.Checked) bridge.Publish(text, ocr ? "局部OCR" : "控件"); }
            // Shows at most the last 48 characters; for a 60-character text that is characters 12
            // to 59. The prefix also marks a successful read for the connection badge.
            status.Text=(ocr?"局部OCR · ":"采集内容 · ")+(text.Length>48?text.Substring(text.Length-48):text)+"\n"+(ocr?"请保持语音框可见，OCR可能有错字；报价前核对。":(sync.Checked?"本机文字已就绪；是否写入请核对网页输入框。":"自动同步已关闭。"));
        } catch(Exception ex) { if (running && version == generation) { Stop(); selected=null; target.Text="请重新选择文字控件"; status.Text="控件暂不可用，等待自动重新连接："+ex.Message; } } finally { busy=false; if (pendingRead && running && !IsDisposed) { pendingRead=false; Changed(generation); } }
    }

    /// <summary>The voice window's "press Ctrl … or Esc to end" footer, at the end of a text.</summary>
    internal const string SpeechFooter = @"(?:^|\s+)按\s*(?:左\s*)?Ctrl(?:\s*\+?\s*(?:A|Win\s*\+?\s*Shift|Shift\s*\+?\s*Win))?\s*或\s*Esc\s*结束\s*$";

    /// <summary>
    /// A null input becomes empty. Only a footer at the very end is removed, together with the
    /// whitespace before it, and the result is trimmed; for example "你好 按Ctrl或Esc结束" becomes "你好".
    /// </summary>
    public static string CleanFloatingText(string text) {
        return Regex.Replace(text ?? "", SpeechFooter, "", RegexOptions.IgnoreCase).Trim();
    }

    /// <summary>
    /// An exact match after trimming: the two Latin names compare without case, and the two Chinese
    /// names must match exactly. Null gives false.
    /// </summary>
    public static bool IsMetadataText(string text) {
        string value=(text ?? "").Trim();
        return value.Equals("Weixin", StringComparison.OrdinalIgnoreCase)
            || value.Equals("WeChat", StringComparison.OrdinalIgnoreCase)
            || value=="微信" || value=="微信输入法";
    }

    /// <summary>
    /// Voice window classes get the line-by-line reader. Any other element is read raw, its footer
    /// is removed, and text that is only an app name becomes empty.
    /// </summary>
    public static string ReadText(AutomationElement element) {
        if (AutoTargetDetector.IsVoiceWindow(element.Current.ClassName)) return ReadVoiceLines(element);
        string text=CleanFloatingText(ReadRawText(element));
        return IsMetadataText(text) ? "" : text;
    }

    /// <summary>
    /// Breadth-first walk of the raw view that processes at most 256 nodes and queues at most 128
    /// children per node. It collects the cleaned names of on-screen XTextView text rows in the
    /// root's process, one per line.
    /// </summary>
    static string ReadVoiceLines(AutomationElement root) {
        var walker=TreeWalker.RawViewWalker;
        var queue=new System.Collections.Generic.Queue<AutomationElement>(); queue.Enqueue(root);
        var lines=new System.Collections.Generic.List<string>(); int visited=0; int pid=root.Current.ProcessId;
        while (queue.Count > 0 && visited++ < 256) {
            var node=queue.Dequeue();
            var info=node.Current;
            // A node from another process is skipped before its children are queued, so its whole
            // subtree is left out.
            if (info.ProcessId != pid) continue;
            // Voice rows are plain XTextView text controls.
            if (!info.IsOffscreen && info.ControlType==ControlType.Text && info.ClassName=="mmui::XTextView" && !IsMetadataText(info.Name) && !AutoTargetDetector.IsShortcutLabel(info.Name)) {
                string value=CleanFloatingText(info.Name); if (!string.IsNullOrWhiteSpace(value)) lines.Add(value);
            }
            var child=walker.GetFirstChild(node); int scanned=0;
            while (child != null && scanned++<128) { queue.Enqueue(child); child=walker.GetNextSibling(child); }
            // A child still left after 128 siblings means the list was cut short; the read returns
            // empty rather than partial text.
            if (child != null) return "";
        }
        // Nodes still queued after 256 means the walk was cut short, so it returns empty;
        // otherwise the lines are joined, and no matches gives an empty string.
        return queue.Count == 0 ? string.Join("\n", lines) : "";
    }

    /// <summary>
    /// Tries sources in order and stops at the first with non-blank text: the whole document of a
    /// TextPattern, then the ValuePattern value, then a tree walk for container and image types,
    /// then the element's own name for text controls.
    /// </summary>
    public static string ReadRawText(AutomationElement element) {
        object pattern;
        if (element.TryGetCurrentPattern(TextPattern.Pattern, out pattern)) {
            var text=((TextPattern)pattern).DocumentRange.GetText(-1);
            if (!string.IsNullOrWhiteSpace(text)) return text;
        }
        if (element.TryGetCurrentPattern(ValuePattern.Pattern, out pattern)) {
            var value=((ValuePattern)pattern).Current.Value;
            if (!string.IsNullOrWhiteSpace(value)) return value;
        }
        if (element.Current.ControlType==ControlType.Pane || element.Current.ControlType==ControlType.Group || element.Current.ControlType==ControlType.Window || element.Current.ControlType==ControlType.Custom || element.Current.ControlType==ControlType.Image) {
            var pid=element.Current.ProcessId;
            // The walk is limited to on-screen nodes in the element's own process.
            return ReadPanelTree(element, n=>n.Current.ControlType, n=>n.Current.Name,
                n=>n.Current.ProcessId==pid && !n.Current.IsOffscreen,
                n=>TreeWalker.RawViewWalker.GetFirstChild(n), n=>TreeWalker.RawViewWalker.GetNextSibling(n));
        }
        // Any other control type, or a text control whose name is an app name, yields an empty
        // string.
        return element.Current.ControlType==ControlType.Text && !IsMetadataText(element.Current.Name) ? element.Current.Name ?? "" : "";
    }

    /// <summary>
    /// The node type and accessors are passed in as delegates, so the same walk works on any tree.
    /// A hidden root gives empty, and a root that is itself a speech-panel image returns its name
    /// uncleaned. Otherwise it does a breadth-first walk with the same 256-node and 128-child
    /// limits.
    /// </summary>
    public static string ReadPanelTree<T>(T root, Func<T, ControlType> type, Func<T, string> name, Func<T, bool> visible, Func<T, T> first, Func<T, T> next) where T : class {
        if (!visible(root)) return "";
        if (type(root) == ControlType.Image && AutoTargetDetector.IsSpeechPanel(name(root))) return name(root);
        var queue=new System.Collections.Generic.Queue<T>(); queue.Enqueue(root);
        var lines=new System.Collections.Generic.List<string>(); string shortcut=""; int visited=0;
        while (queue.Count > 0 && visited++ < 256) {
            var node=queue.Dequeue();
            if (!visible(node)) continue;
            var t=type(node); string current=name(node) ?? ""; 
            // A speech-panel image contributes its cleaned text and sets shortcut to its footer
            // match, and its children are not visited. For example, the name "今天 按Ctrl或Esc结束" adds
            // "今天" and sets shortcut to "按Ctrl或Esc结束".
            if (t==ControlType.Image && AutoTargetDetector.IsSpeechPanel(current)) { lines.Add(CleanFloatingText(current)); shortcut=Regex.Match(current, SpeechFooter, RegexOptions.IgnoreCase).Value.Trim(); continue; }
            // A node whose name is only a footer becomes the shortcut; a later footer replaces an
            // earlier one.
            if (AutoTargetDetector.HasSpeechFooter(current) && string.IsNullOrWhiteSpace(CleanFloatingText(current))) shortcut=current;
            var child=first(node);
            // Text nodes, and Group or Custom nodes without children, become lines. The root's own
            // name and blank, app-name, shortcut-label or footer names are excluded.
            if (!ReferenceEquals(node, root) && (t==ControlType.Text || ((t==ControlType.Group || t==ControlType.Custom) && child==null)) && !string.IsNullOrWhiteSpace(current) && !IsMetadataText(current) && !AutoTargetDetector.IsShortcutLabel(current) && !AutoTargetDetector.HasSpeechFooter(current)) lines.Add(current);
            // Buttons and menus are not descended into, so their inner labels never become lines.
            if (t==ControlType.Button || t==ControlType.Menu) continue;
            for (int children=0; child!=null && children++<128; child=next(child)) queue.Enqueue(child);
            // More than 128 children under one node makes the result empty instead of partial.
            if (child!=null) return "";
        }
        // A walk cut short or one with no lines returns empty. Otherwise the remembered footer is
        // appended last, after the joined lines.
        if (queue.Count > 0 || lines.Count==0) return "";
        string joined=string.Join("\n", lines);
        return shortcut=="" ? joined : joined+"\n"+shortcut;
    }

    /// <summary>
    /// WinForms and the automation calls run on an STA thread; the process is made DPI aware before
    /// the form is created.
    /// </summary>
    [STAThread] public static void Main() { SetProcessDPIAware(); Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new Collector()); }
}
