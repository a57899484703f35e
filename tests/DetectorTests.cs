/*
 * Exercises AutoTargetDetector, TargetMemory and VoiceDiagnostics against fake desktops written
 * with Desk.Show, whose window trees are built from Desk.N nodes owned by the sleeping child
 * process. Each step replaces the whole desktop before querying, so a result depends only on the
 * windows shown in that step. The checks cover which element is chosen as the speech region, the
 * label and footer rules behind that choice, and the diagnostics report text.
 */
using System.Windows.Automation;
using Xunit;

/// <summary>Finding and resolving the speech region, remembering it, and the diagnostics report.</summary>
public class DetectorTests {
    /// <summary>A chat window whose pane holds speech and the footer, beside a panel of plain text.</summary>
    static object Chat() {
        // Child 0 is a pane with one plain row, and child 1 is a pane holding a speech row and
        // then a footer row. Child 1 is the complete region the later tests expect.
        return Desk.N("mmui::MainWindow", "Window", "微信",
            Desk.N("mmui::XView", "Pane", "", Desk.N("mmui::XTextView", "Text", "文件传输助手").At(10, 10, 200, 30)),
            Desk.N("mmui::XView", "Pane", "", Desk.N("mmui::XTextView", "Text", "今天的福利是保温杯"), Desk.N("mmui::XTextView", "Text", "按Ctrl或Esc结束"))).At(0, 0, 900, 700);
    }

    /// <summary>A window of text with no footer.</summary>
    static object Plain() { return Desk.N("mmui::MainWindow", "Window", "微信", Desk.N("mmui::XTextView", "Text", "文件传输助手")).At(1000, 0, 500, 400); }

    [Fact]
    public void FindPrefersVoiceWindowThenCompleteRegionElseAsksToRetry() {
        // The voice window is listed after the chat window yet is still returned, so a voice
        // window outranks a complete region.
        Desk.Show(Chat(), Desk.Voice("你好"));
        var found = AutoTargetDetector.Find();
        Assert.Equal("mmui::VoiceInputWindow", found.Element.Current.ClassName);
        Desk.Show(Chat());
        found = AutoTargetDetector.Find();
        // Child(1) of the first top window is the chat window's second pane, and reading it yields
        // only the speech row, without the footer.
        Assert.Equal(Desk.Top()[0].Child(1), found.Element);
        Assert.Equal("今天的福利是保温杯", Collector.ReadText(found.Element));
        Desk.Show(Plain());
        found = AutoTargetDetector.Find();
        // The plain window has no footer, so no element comes back and the message asks the user
        // to retry instead.
        Assert.Null(found.Element);
        Assert.Contains("重试", found.Message);
    }

    [Fact]
    public void ResolveSpeechTargetClimbsToVoiceWindowOrCompleteRegionOrQtWindow() {
        // The top windows are, in order, the voice window, the chat window, a Qt-class window
        // holding a bare pane, and the plain window. The indices below follow this order.
        Desk.Show(Desk.Voice("你好"), Chat(), Desk.N("Qt51514QWindowIcon", "Window", "", Desk.N("QWidget", "Pane", "")).At(0, 900, 300, 60), Plain());
        var top = Desk.Top();
        Assert.Equal(top[0], AutoTargetDetector.ResolveSpeechTarget(top[0].Child(0)));
        // A speech row climbs only as far as its own pane, not to the whole chat window.
        Assert.Equal(top[1].Child(1), AutoTargetDetector.ResolveSpeechTarget(top[1].Child(1, 0)));
        Assert.Equal(top[2], AutoTargetDetector.ResolveSpeechTarget(top[2].Child(0)));
        // Plain text, null and the desktop root all resolve to null.
        Assert.Null(AutoTargetDetector.ResolveSpeechTarget(top[3].Child(0)));
        Assert.Null(AutoTargetDetector.ResolveSpeechTarget(null));
        Assert.Null(AutoTargetDetector.ResolveSpeechTarget(AutomationElement.RootElement));
    }

    [Fact]
    public void LabelRules() {
        // Accepted labels are single keys, a key with a prefix, and keys joined by "+" with or
        // without spaces.
        Assert.All(new[] { "Ctrl", "左Ctrl", "Esc", "Ctrl+A", "Win", "Shift", "Ctrl + Win + Shift" }, n => Assert.True(AutoTargetDetector.IsShortcutLabel(n), n));
        Assert.All(new[] { "Ctrl键说话", "A", "今天", "" }, n => Assert.False(AutoTargetDetector.IsShortcutLabel(n), n));
        Assert.True(AutoTargetDetector.HasSpeechFooter("你好 按 左Ctrl 或 Esc 结束"));
        // The footer must close the text, so trailing words after it reject it.
        Assert.False(AutoTargetDetector.HasSpeechFooter("按Ctrl或Esc结束以后再说"));
        Assert.True(AutoTargetDetector.IsSpeechPanel("你好\n按Ctrl+A或Esc结束"));
        // A footer alone is not a panel, nor is a footer preceded only by the window's own name.
        Assert.False(AutoTargetDetector.IsSpeechPanel("按Ctrl或Esc结束"));
        Assert.False(AutoTargetDetector.IsSpeechPanel("微信 按Ctrl或Esc结束"));
        Assert.True(AutoTargetDetector.IsVoiceWindow("mmui::VoiceInputWindow"));
        Assert.False(AutoTargetDetector.IsVoiceWindow("mmui::XTextView"));
    }

    [Fact]
    public void RememberedTargetIsFoundAgainUnlessAmbiguous() {
        Desk.Show(Desk.Voice("你好"));
        TargetMemory.Save(Desk.Top()[0]);
        Desk.Show(Chat(), Desk.Voice("你好"));
        // The saved voice window is found again even after the chat window is added in front of
        // it, moving it to index 1.
        Assert.Equal(Desk.Top()[1], TargetMemory.Load().Find());
        Desk.Show(Desk.Voice("你好"), Desk.Voice("再见"));
        // Two voice windows both match, so the lookup declines to pick one.
        Assert.Null(TargetMemory.Load().Find());
    }

    [Fact]
    public void DiagnosticsShowChainRegionAndText() {
        Desk.Show(Desk.Voice("你好", "欢迎"), Plain());
        // The report starts from the second row of the voice window.
        string report = VoiceDiagnostics.Build(Desk.Top()[0].Child(1));
        Assert.Contains("0. 类名=mmui::XTextView", report);
        Assert.Contains("1. 类名=mmui::VoiceInputWindow", report);
        // The chain runs from the element through its window up to the desktop root.
        Assert.Contains("2. 类名=#32769", report);
        Assert.Contains("语音区域：类名=mmui::VoiceInputWindow", report);
        // Rows are joined by "\n", while report lines end with "\r\n".
        Assert.EndsWith("读取到的文字：\r\n你好\n欢迎\r\n", report);
        report = VoiceDiagnostics.Build(Desk.Top()[1].Child(0));
        // With no region found, the text section is left out entirely.
        Assert.Contains("语音区域：未找到完整语音区域", report);
        Assert.DoesNotContain("读取到的文字", report);
    }
}
