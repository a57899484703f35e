using System;
using System.Text;
using System.Windows.Automation;

/// <summary>
/// The 导出诊断 report: what the readers see at the element under the pointer, so a user can
/// share why a voice window is not read. It holds the current speech text.
/// </summary>
public static class VoiceDiagnostics {
    /// <summary>
    /// The element and its ancestors up to the desktop root (at most 32), the speech region
    /// ResolveSpeechTarget gives, and what Collector.ReadText reads from it.
    /// </summary>
    public static string Build(AutomationElement element) {
        var report = new StringBuilder("机鉴直播助手 语音框诊断 · " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n\r\n指向的控件及其上级：\r\n"); int depth = 0;
        for (var e = element; e != null && depth < 32; e = TreeWalker.RawViewWalker.GetParent(e)) report.Append(depth++ + ". " + Describe(e) + "\r\n");
        var region = AutoTargetDetector.ResolveSpeechTarget(element);
        report.Append("\r\n语音区域：" + (region == null ? "未找到完整语音区域" : Describe(region)) + "\r\n");
        if (region != null) report.Append("\r\n读取到的文字：\r\n" + Collector.ReadText(region) + "\r\n");
        return report.ToString();
    }
    static string Describe(AutomationElement element) {
        var c = element.Current;
        return "类名=" + c.ClassName + " | 自动化ID=" + c.AutomationId + " | 类型=" + c.ControlType.ProgrammaticName + " | 进程=" + c.ProcessId + " | 屏幕外=" + c.IsOffscreen + " | 位置=" + c.BoundingRectangle + " | 名称=" + c.Name;
    }
}
