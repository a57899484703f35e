/*
 * Drives the two loopback HTTP services with raw requests, so status lines and headers are
 * asserted literally. The bridge is checked on its default port 18765 and on a free port, and
 * AssistIdentity on a fresh folder under Desk.Data. The account panel runs on the shared UI thread
 * through Ui.Run, and Ui.Until pumps messages while the panel waits on the identity service.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

/// <summary>The two loopback services and the account panel over them.</summary>
public class ServiceTests {
    [Fact]
    public void BridgeServesPublishedTextOnlyToThePlugin() {
        using (var bridge = new LocalBridge()) {
            // Before Enable, the snapshot reports disabled, empty text and revision 0.
            Assert.Contains("\"enabled\":false,\"text\":\"\",\"revision\":0", Http.Snapshot());
            // The same text is published twice, and the revision reaches 2, so every Publish
            // counts.
            bridge.Enable(true); bridge.Publish("你好", "控件"); bridge.Publish("你好", "控件");
            string reply = Http.Snapshot();
            Assert.StartsWith("HTTP/1.1 200 OK", reply);
            Assert.Contains("\"enabled\":true,\"text\":\"你好\",\"revision\":2", reply);
            // Content-Length must equal the UTF-8 byte count of the body after the blank line, not
            // its character count.
            Assert.Contains("Content-Length: " + System.Text.Encoding.UTF8.GetByteCount(reply.Substring(reply.IndexOf("\r\n\r\n") + 4)) + "\r\n", reply);
            // A request lacking the X-Collector-Client header is refused.
            Assert.StartsWith("HTTP/1.1 403 Forbidden", Http.Send(18765, "GET /snapshot HTTP/1.1\r\nHost: 127.0.0.1:18765\r\n"));
            // A request with a web Origin is refused even when the client header is present.
            Assert.StartsWith("HTTP/1.1 403", Http.Send(18765, "GET /snapshot HTTP/1.1\r\nHost: 127.0.0.1:18765\r\nX-Collector-Client: wechat-collector\r\nOrigin: https://example.com\r\n"));
            bridge.Enable(false);
            Assert.Contains("\"enabled\":false,\"text\":\"\"", Http.Snapshot());
        }
        // Binding port 0 lets the system pick a free port, which is then released for LocalBridge
        // to take.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        using (new LocalBridge(port)) Assert.StartsWith("HTTP/1.1 200", Http.Snapshot(port));
    }

    [Fact]
    public void IdentityTakesOnlyValidReportsAndKeepsItsLedger() {
        string root = Path.Combine(Desk.Data, "identity-" + Guid.NewGuid().ToString("N"));
        string token;
        using (var identity = new AssistIdentity(root, 0)) {
            token = identity.Read(2).token;
            // Tokens are per slot, so slot 1's token on slot 2's path is refused.
            Assert.StartsWith("HTTP/1.1 403", Http.Identity(identity.Port, 2, identity.Read(1).token, "{\"nickname\":\"小明\"}"));
            Assert.StartsWith("HTTP/1.1 403", Http.Identity(identity.Port, 2, token, "{\"nickname\":\"小明\",\"x\":1}"));
            // This nickname contains U+202E, a bidirectional override character.
            Assert.StartsWith("HTTP/1.1 403", Http.Identity(identity.Port, 2, token, "{\"nickname\":\"小\u202e明\"}"));
            Assert.StartsWith("HTTP/1.1 403", Http.Identity(identity.Port, 2, token, "nickname=小明"));
            // None of the refused reports stored a nickname or marked the slot fresh.
            Assert.Equal("", identity.Read(2).nickname); Assert.False(identity.IsFresh(2));
            Assert.StartsWith("HTTP/1.1 204", Http.Identity(identity.Port, 2, token, "{\"nickname\":\"小明\"}"));
            Assert.Equal("小明", identity.Read(2).nickname); Assert.True(identity.IsFresh(2)); Assert.False(identity.IsFresh(1));
        }
        // A new instance over the same root keeps the token and nickname, but freshness starts
        // over.
        using (var identity = new AssistIdentity(root, 0)) { Assert.Equal(token, identity.Read(2).token); Assert.Equal("小明", identity.Read(2).nickname); Assert.False(identity.IsFresh(2)); }
        // The ledger is a JSON array, and keeping only its first two entries truncates it.
        string ledger = Path.Combine(root, "identity-history.json"), broken = new JavaScriptSerializer().Serialize(new JavaScriptSerializer().Deserialize<object[]>(File.ReadAllText(ledger)).Take(2));
        File.WriteAllText(ledger, broken);
        Assert.Throws<IOException>(() => new AssistIdentity(root, 0));
        // The failed load throws IOException and leaves the ledger file untouched.
        Assert.Equal(broken, File.ReadAllText(ledger));
    }

    [Fact]
    public void AccountPanelShowsReportsAndMismatchesAndOpensEachSlot() {
        var accounts = new AssistAccounts();
        Ui.Run(() => {
            var host = new Form { ClientSize = new System.Drawing.Size(1200, 320) };
            host.Controls.Add(Collector.BuildAssistAccounts(accounts, 0)); host.Show();
            // The panel sets accounts.Identity asynchronously, so the test pumps messages until it
            // appears.
            Assert.True(Ui.Until(() => accounts.Identity != null));
            var identity = accounts.Identity;
            Assert.StartsWith("HTTP/1.1 204", Http.Identity(identity.Port, 2, identity.Read(2).token, "{\"nickname\":\"小明\"}"));
            Assert.True(Ui.Until(() => Ui.Text(host, "accountState2") == "● 已核对登录"));
            Assert.Equal("上次登录：小明", Ui.Text(host, "lastAccount2"));
            // Slot 1 never reported, so it shows the not-connected or timed-out state.
            Assert.Equal("● 未连接／核对超时", Ui.Text(host, "accountState1"));
            var error = Assert.Throws<Exception>(() => accounts.Open(1));
            // Open(1) fails on the configured path under /nonexistent.
            Assert.Contains("/nonexistent/chrome", error.Message);
            string plugin = Path.Combine(Desk.Data, "VelmeVikWechatCollector", "account1", "plugin", "slot-config.js");
            // Even after that failure, slot 1's slot-config.js holds exactly Identity.Config(1).
            Assert.Equal(identity.Config(1), File.ReadAllText(plugin));
            host.Close();
            // Closing the form releases the identity service.
            Assert.Null(accounts.Identity);
            host = new Form { ClientSize = new System.Drawing.Size(1200, 320) };
            host.Controls.Add(Collector.BuildAssistAccounts(accounts, 0)); host.Show();
            // A new panel shows the earlier nickname from the stored ledger before any report
            // arrives.
            Assert.True(Ui.Until(() => accounts.Identity != null && Ui.Text(host, "lastAccount2") == "上次登录：小明"));
            Assert.StartsWith("HTTP/1.1 204", Http.Identity(accounts.Identity.Port, 2, accounts.Identity.Read(2).token, "{\"nickname\":\"小红\"}"));
            // A report with a different nickname from the remembered one switches the state to a
            // mismatch warning.
            Assert.True(Ui.Until(() => Ui.Text(host, "accountState2") == "● 本次昵称不同，请核对"));
            host.Close();
        });
    }
}
