using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Windows.Automation;

/// <summary>
/// Reads a voice window drawn by Qt, which gives no text through UI Automation: captures its
/// rectangle from the screen and recognises the Chinese text with Tesseract.
/// </summary>
public static class QtSpeechOcr {
    /// <summary>A visible element of a Qt window (class Qt…) with a non-empty rectangle.</summary>
    public static bool Supports(AutomationElement element) {
        try { var c = element.Current; var r = c.BoundingRectangle; return !c.IsOffscreen && (c.ClassName ?? "").StartsWith("Qt", StringComparison.Ordinal) && !r.IsEmpty && r.Width >= 1 && r.Height >= 1; } catch { return false; }
    }
    /// <summary>
    /// Runs tesseract IMAGE stdout -l chi_sim on the captured rectangle. Any failure throws with a
    /// message that the status line shows.
    /// </summary>
    public static string Read(AutomationElement element) {
        var r = element.Current.BoundingRectangle; string image = Path.Combine(Path.GetTempPath(), "collector-ocr-" + Guid.NewGuid().ToString("N") + ".png");
        try {
            using (var bitmap = new Bitmap((int)r.Width, (int)r.Height)) { using (var g = Graphics.FromImage(bitmap)) g.CopyFromScreen((int)r.X, (int)r.Y, 0, 0, bitmap.Size); bitmap.Save(image, ImageFormat.Png); }
            var start = new ProcessStartInfo("tesseract", "\"" + image + "\" stdout -l chi_sim") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
            using (var process = Process.Start(start)) {
                var errors = process.StandardError.ReadToEndAsync(); string text = process.StandardOutput.ReadToEnd(); process.WaitForExit();
                if (process.ExitCode != 0) throw new Exception("局部OCR失败：" + errors.Result.Trim());
                return Collector.CleanFloatingText(text);
            }
        } catch (Win32Exception) { throw new Exception("局部OCR不可用：未找到 tesseract，请安装文字识别组件。"); }
        finally { File.Delete(image); }
    }
}
