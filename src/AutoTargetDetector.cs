using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows.Automation;

/// <summary>
/// Finds the chat app's voice-input window, or another complete speech region, and reduces any
/// element to the complete region that holds it. A region is complete when its text ends in the
/// 按Ctrl…或Esc结束 footer that the voice window shows under the speech. Walks are bounded like the
/// readers': 32 ancestors, 256 nodes and 128 children a node.
/// </summary>
public static class AutoTargetDetector {
    public sealed class Result { public AutomationElement Element; public string Message; }
    const string Key = @"(?:[左右]\s*)?(?:Ctrl|Shift|Alt|Win|Esc)";
    static readonly Regex Shortcut = new Regex(@"^\s*" + Key + @"(?:\s*\+\s*(?:" + Key + @"|A))*\s*$", RegexOptions.IgnoreCase);

    /// <summary>
    /// The chat app names its widgets mmui::…; the voice-input window's class carries Voice.
    /// </summary>
    public static bool IsVoiceWindow(string className) { return (className ?? "").StartsWith("mmui::", StringComparison.Ordinal) && className.IndexOf("Voice", StringComparison.OrdinalIgnoreCase) >= 0; }
    public static bool HasSpeechFooter(string text) { return Regex.IsMatch(text ?? "", Collector.SpeechFooter, RegexOptions.IgnoreCase); }
    /// <summary>An element name that carries the whole speech: text, then the footer.</summary>
    public static bool IsSpeechPanel(string name) { return HasSpeechFooter(name) && IsSpeech(name); }
    /// <summary>Only a key hint such as Ctrl, 左Ctrl, Esc or Ctrl+A, never speech.</summary>
    public static bool IsShortcutLabel(string name) { return Shortcut.IsMatch(name ?? ""); }
    static bool IsSpeech(string raw) { string text = Collector.CleanFloatingText(raw); return text != "" && !Collector.IsMetadataText(text); }

    /// <summary>
    /// Searches the visible top-level windows of other processes: a voice window first, then the
    /// first complete speech region, found from a node that shows the footer.
    /// </summary>
    public static Result Find() {
        int own = Process.GetCurrentProcess().Id; var windows = new List<AutomationElement>();
        foreach (AutomationElement window in AutomationElement.RootElement.FindAll(TreeScope.Children, Condition.TrueCondition)) {
            // A window that closes during the search is skipped.
            try { var c = window.Current; if (c.ProcessId == own || c.IsOffscreen) continue; if (IsVoiceWindow(c.ClassName)) return new Result { Element = window, Message = "已检测到微信语音输入窗口" }; windows.Add(window); } catch { }
        }
        foreach (var window in windows) {
            try { var region = FindRegion(window); if (region != null) return new Result { Element = region, Message = "已检测到完整语音区域" }; } catch { }
        }
        return new Result { Message = "暂未检测到微信语音窗口；开启语音后每2秒自动重试，也可手动选择。" };
    }
    static AutomationElement FindRegion(AutomationElement window) {
        var walker = TreeWalker.RawViewWalker; var queue = new Queue<AutomationElement>(); queue.Enqueue(window); int visited = 0;
        while (queue.Count > 0 && visited++ < 256) {
            var node = queue.Dequeue(); var c = node.Current;
            if (c.IsOffscreen) continue;
            if (IsVoiceWindow(c.ClassName)) return node;
            if (HasSpeechFooter(c.Name)) { var region = ResolveSpeechTarget(node); if (region != null) return region; }
            var child = walker.GetFirstChild(node);
            for (int children = 0; child != null && children++ < 128; child = walker.GetNextSibling(child)) queue.Enqueue(child);
        }
        return null;
    }

    /// <summary>
    /// The outermost voice window among the element and its ancestors; else the nearest of them
    /// whose text holds speech and the footer; else the outermost Qt window that QtSpeechOcr
    /// reads; else null. The desktop root is never a target.
    /// </summary>
    public static AutomationElement ResolveSpeechTarget(AutomationElement element) {
        var chain = new List<AutomationElement>(); var root = AutomationElement.RootElement;
        for (var e = element; e != null && !e.Equals(root) && chain.Count < 32; e = TreeWalker.RawViewWalker.GetParent(e)) chain.Add(e);
        for (int i = chain.Count - 1; i >= 0; i--) if (IsVoiceWindow(chain[i].Current.ClassName)) return chain[i];
        foreach (var e in chain) if (IsSpeechPanel(Collector.ReadRawText(e))) return e;
        for (int i = chain.Count - 1; i >= 0; i--) if (QtSpeechOcr.Supports(chain[i])) return chain[i];
        return null;
    }
}
