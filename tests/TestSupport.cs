using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Automation;
using System.Windows.Forms;
using Xunit;

// One desktop file, one data folder and port 18765 are shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Points the UI Automation stand-in and the program's data folder at a temporary folder, and
/// shows windows of another process (a sleeping child) on the stand-in desktop.
/// </summary>
static class Desk {
    public static readonly string Data = Path.Combine(Path.GetTempPath(), "collector-tests-" + Guid.NewGuid().ToString("N"));
    static readonly string file = Path.Combine(Data, "desktop.json");
    public static readonly Process Other = Process.Start(new ProcessStartInfo("sleep", "600") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
    static Desk() {
        Directory.CreateDirectory(Data);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data); Environment.SetEnvironmentVariable("COLLECTOR_DESKTOP", file);
        EventHandler end = (s, e) => { try { Other.Kill(); } catch { } };
        AppDomain.CurrentDomain.ProcessExit += end; AppDomain.CurrentDomain.DomainUnload += end;
    }
    /// <summary>A node of Other's, as the desktop file gives it.</summary>
    public static Dictionary<string, object> N(string cls, string type, string name, params object[] children) {
        return new Dictionary<string, object> { { "ClassName", cls }, { "ControlType", type }, { "Name", name }, { "ProcessId", Other.Id }, { "Children", children } };
    }
    public static Dictionary<string, object> At(this Dictionary<string, object> node, params double[] bounds) { node["Bounds"] = bounds; return node; }
    /// <summary>A voice window at 1080,800 with the given rows, then its footer.</summary>
    public static Dictionary<string, object> Voice(params string[] rows) {
        return N("mmui::VoiceInputWindow", "Window", "微信", rows.Select((r, i) => (object)N("mmui::XTextView", "Text", r).At(1096, 812 + 32 * i, 448, 30)).Concat(new object[] { N("mmui::XTextView", "Text", "左Ctrl").At(1096, 920, 60, 24), N("mmui::XTextView", "Text", "按 左Ctrl 或 Esc 结束").At(1160, 920, 300, 24) }).ToArray()).At(1080, 800, 480, 160);
    }
    /// <summary>Writes the windows and waits until the stand-in has read them (an offscreen marker window comes last).</summary>
    public static void Show(params object[] windows) {
        string marker = "marker-" + Guid.NewGuid().ToString("N");
        File.WriteAllText(file, new JavaScriptSerializer().Serialize(new { Windows = windows.Concat(new object[] { new Dictionary<string, object> { { "ClassName", marker }, { "IsOffscreen", true } } }) }));
        var end = DateTime.UtcNow.AddSeconds(5);
        while (!Top().Any(w => w.Current.ClassName == marker)) { Assert.True(DateTime.UtcNow < end, "desktop not read"); Thread.Sleep(50); }
    }
    public static List<AutomationElement> Top() { return AutomationElement.RootElement.FindAll(TreeScope.Children, Condition.TrueCondition).Cast<AutomationElement>().ToList(); }
    public static AutomationElement Child(this AutomationElement e, params int[] path) { foreach (int i in path) { e = TreeWalker.RawViewWalker.GetFirstChild(e); for (int j = 0; j < i; j++) e = TreeWalker.RawViewWalker.GetNextSibling(e); } return e; }
}

static class Ui {
    static readonly System.Collections.Concurrent.BlockingCollection<Action> work = new System.Collections.Concurrent.BlockingCollection<Action>();
    /// <summary>
    /// One STA thread with the WinForms synchronization context serves every test, as Main's one
    /// UI thread would; Mono posts to the first such context for the whole process.
    /// </summary>
    static Ui() {
        var thread = new Thread(() => { SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext()); foreach (var action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA); thread.Start();
    }
    public static void Run(Action body) {
        Exception error = null; var done = new ManualResetEventSlim();
        work.Add(() => { try { body(); } catch (Exception ex) { error = ex; } finally { done.Set(); } });
        done.Wait(); if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }
    /// <summary>Pumps messages until the condition holds; false after the timeout.</summary>
    public static bool Until(Func<bool> condition, int seconds = 15) {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition()) { if (DateTime.UtcNow > end) return false; Application.DoEvents(); Thread.Sleep(20); }
        return true;
    }
    /// <summary>Runs a request off the UI thread and pumps meanwhile, as LocalBridge's accept loop resumes on the UI thread.</summary>
    public static string Off(Func<string> request) { var task = System.Threading.Tasks.Task.Run(request); Assert.True(Until(() => task.IsCompleted)); return task.Result; }
    public static string Text(Control root, string name) { return root.Controls.Find(name, true).Single().Text; }
    public static IEnumerable<Button> Buttons(Control root) { foreach (Control c in root.Controls) { if (c is Button b) yield return b; foreach (var d in Buttons(c)) yield return d; } }
}

static class Http {
    /// <summary>Sends a raw request to 127.0.0.1 and returns the whole response.</summary>
    public static string Send(int port, string request, string body = "") {
        var bytes = Encoding.UTF8.GetBytes(body);
        using (var client = new TcpClient("127.0.0.1", port)) using (var stream = client.GetStream()) {
            var head = Encoding.ASCII.GetBytes(request + (body == "" ? "" : "Content-Length: " + bytes.Length + "\r\n") + "\r\n");
            stream.Write(head, 0, head.Length); stream.Write(bytes, 0, bytes.Length);
            return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
        }
    }
    public static string Snapshot() { return Snapshot(18765); }
    /// <summary>The plug-in's own request for the bridge on the given port.</summary>
    public static string Snapshot(int port) { return Send(port, "GET /snapshot HTTP/1.1\r\nHost: 127.0.0.1:" + port + "\r\nX-Collector-Client: wechat-collector\r\n"); }
    public static string Identity(int port, int slot, string token, string body) { return Send(port, "POST /identity/" + slot + " HTTP/1.1\r\nHost: 127.0.0.1:" + port + "\r\nX-Velmevik-Slot: " + token + "\r\nContent-Type: application/json\r\n", body); }
}
