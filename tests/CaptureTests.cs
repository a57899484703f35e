using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

/// <summary>The main window as Main builds it (in preview, so the nickname service takes port 0).</summary>
public class CaptureTests {
    static Collector Start() { var form = new Collector(new AssistAccounts()); form.Show(); return form; }

    [Fact]
    public void DetectsVoiceWindowPublishesItsSpeechFollowsChangesAndStops() {
        Desk.Show(Desk.Voice("家人们晚上好", "下单立减三十元"));
        Ui.Run(() => {
            var form = Start();
            try {
                var badge = (CollectorBadge)form.Controls.Find("connectionBadge", true).Single();
                Assert.True(Ui.Until(() => badge.Connected), Ui.Text(form, "captureLog"));
                Assert.StartsWith("采集内容 · 家人们晚上好\n下单立减三十元\n", Ui.Text(form, "captureLog"));
                Assert.Equal("微信输入法已连接", badge.Text);
                Assert.All(new[] { 1, 2, 3 }, i => Assert.Single(form.Controls.Find("accountRow" + i, true)));
                string snapshot = Ui.Off(Http.Snapshot);
                Assert.Contains("\"enabled\":true,\"text\":\"家人们晚上好\\n下单立减三十元\"", snapshot);
                Assert.Contains("\"mode\":\"控件\"", snapshot);
                Desk.Show(Desk.Voice("家人们晚上好", "现在下单再送杯套"));
                Assert.True(Ui.Until(() => Ui.Text(form, "captureLog").Contains("现在下单再送杯套")));
                Assert.Contains("现在下单再送杯套", Ui.Off(Http.Snapshot));
                Assert.NotNull(TargetMemory.Load());
                Ui.Buttons(form).First(b => b.Text == "停止采集").PerformClick();
                Assert.True(Ui.Until(() => !badge.Connected && badge.Text == "等待输入法连接"));
                Assert.Contains("\"enabled\":false,\"text\":\"\"", Ui.Off(Http.Snapshot));
            } finally { form.Close(); }
        });
    }

    [Fact]
    public void ReadsRememberedQtWindowByOcrAgainAfterAHungRead() {
        // The first OCR run hangs: this tesseract removes itself and sleeps, so once the read has
        // timed out, capture restarted by the reconnect tick must reach the real one.
        string bin = Path.Combine(Desk.Data, "hung"), hung = Path.Combine(bin, "tesseract");
        Directory.CreateDirectory(bin); File.WriteAllText(hung, "#!/bin/sh\nrm \"$0\"\nexec sleep 60\n"); Process.Start("chmod", "+x " + hung).WaitForExit();
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        Ui.Run(() => {
            var screen = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(20, 900, 600, 80), BackColor = Color.White };
            screen.Controls.Add(new Label { Text = "欢迎来到直播间", Font = CollectorTheme.Ui(26), ForeColor = Color.Black, Dock = DockStyle.Fill });
            screen.Show(); Ui.Until(() => false, 1);
            Desk.Show(Desk.N("Qt51514QWindowIcon", "Window", "微信").At(20, 900, 600, 80));
            TargetMemory.Save(Desk.Top()[0]);
            var form = Start();
            try {
                Assert.True(Ui.Until(() => Ui.Text(form, "captureLog").StartsWith("局部OCR · "), 30), Ui.Text(form, "captureLog"));
                Assert.Contains("欢迎来到直播间", Ui.Text(form, "captureLog").Replace(" ", ""));
                Assert.Contains("\"mode\":\"局部OCR\"", Ui.Off(Http.Snapshot));
            } finally { form.Close(); screen.Close(); }
        });
    }
}
