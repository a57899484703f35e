using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// Listens on loopback and keeps three slot entries (token, nickname, time) in
/// identity-history.json. gate guards entries and fresh.
/// </summary>
public sealed class AssistIdentity : IDisposable {
    private readonly object gate = new object(); private readonly string path;
    private readonly Entry[] entries; private readonly DateTime[] fresh = new DateTime[3];
    private readonly TcpListener listener; private volatile bool stopped;
    public int Port { get; private set; }
    public AssistIdentity(string root, int port) {
        Directory.CreateDirectory(root); path = Path.Combine(root, "identity-history.json");
        listener = new TcpListener(IPAddress.Loopback, port); listener.Start(8);
        // With port 0 the system picks a free port; Port reports the one actually bound.
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Any load failure stops the listener before rethrowing, so the port is not left bound.
        try {
            if (File.Exists(path)) {
                // Do not replace a corrupt ledger with new account tokens.
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || new FileInfo(path).Length > 8192) throw new IOException("昵称记录异常，未更改账号资料");
                entries = new JavaScriptSerializer().Deserialize<Entry[]>(File.ReadAllText(path, Encoding.UTF8));
                // A ledger must hold exactly three entries. Otherwise construction fails rather
                // than issuing new tokens.
                if (entries == null || entries.Length != 3) throw new IOException("昵称记录不完整，请联系管理员；账号资料未清除");
                foreach (var e in entries)
                    if (e == null || !System.Text.RegularExpressions.Regex.IsMatch(e.token ?? "", "^[a-f0-9]{64}$") || ((e.nickname ?? "") != "" && !ValidName(e.nickname)))
                        throw new IOException("昵称记录格式异常");
            } else {
                entries = new Entry[3];
                // Tokens are generated only when no ledger exists yet.
                for (int i = 0; i < 3; i++) entries[i] = new Entry { token = NewToken(), nickname = "", at = "" };
                Save();
            }
        } catch { listener.Stop(); throw; }
        var t = new Thread(Loop) { IsBackground = true }; t.Start();
    }
    /// <summary>
    /// 32 random bytes give 64 lowercase hex characters, the only format the loader accepts.
    /// </summary>
    private static string NewToken() { var b = new byte[32]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(b); return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Writes to a uniquely named temporary file and swaps it in, so a failed write leaves the old
    /// ledger intact.
    /// </summary>
    private void Save() { var t = path + ".new-" + Guid.NewGuid().ToString("N"); File.WriteAllText(t, new JavaScriptSerializer().Serialize(entries), new UTF8Encoding(false)); if (File.Exists(path)) File.Replace(t, path, null); else File.Move(t, path); }
    /// <summary>
    /// Slot is 1-based. Returns a copy so callers cannot change the stored entry.
    /// </summary>
    public Entry Read(int slot) { if (slot < 1 || slot > 3) throw new ArgumentOutOfRangeException("slot"); lock (gate) { var e = entries[slot - 1]; return new Entry { token = e.token, nickname = e.nickname, at = e.at }; } }
    /// <summary>
    /// Fresh means a nickname report succeeded within 30 seconds. A never-reported slot holds
    /// DateTime.MinValue and is stale. Always false after Dispose.
    /// </summary>
    public bool IsFresh(int slot) { Read(slot); lock (gate) return !stopped && DateTime.UtcNow - fresh[slot - 1] < TimeSpan.FromSeconds(30); }
    public string Config(int slot) { return "globalThis.VelmevikSlot = " + new JavaScriptSerializer().Serialize(new { slot = slot, port = Port, token = Read(slot).token }) + ";\n"; }
    /// <summary>
    /// Also rejects bidi embedding/override (U+202A–202E) and isolate (U+2066–2069) characters.
    /// </summary>
    public static bool ValidName(string name) { if (string.IsNullOrWhiteSpace(name) || name.Length > 60 || name != name.Trim() || name != name.Normalize(NormalizationForm.FormC)) return false; foreach (char c in name) if (char.IsControl(c) || c >= 0x202a && c <= 0x202e || c >= 0x2066 && c <= 0x2069) return false; return true; }
    /// <summary>
    /// Connections are handled one at a time and errors in one are swallowed. Accept fails once
    /// Dispose stops the listener, which ends the loop.
    /// </summary>
    private void Loop() { while (!stopped) { try { using (var client = listener.AcceptTcpClient()) { client.ReceiveTimeout = 2000; client.SendTimeout = 2000; try { Respond(client); } catch {} } } catch { if (stopped) return; } } }
    private void Respond(TcpClient client) {
        using (var stream = client.GetStream()) {
            var raw = new List<byte>(); int b;
            // Reads byte by byte, up to 4096, and stops at the blank line so body bytes stay in
            // the stream.
            while (raw.Count < 4096 && (b = stream.ReadByte()) >= 0) { raw.Add((byte)b); int n = raw.Count; if (n >= 4 && raw[n - 4] == 13 && raw[n - 3] == 10 && raw[n - 2] == 13 && raw[n - 1] == 10) break; }
            string request = Encoding.ASCII.GetString(raw.ToArray()); string[] lines = request.Split(new[] { "\r\n" }, StringSplitOptions.None);
            // A header block cut off by the 4096 cap or by an early close lacks the terminator and
            // is refused.
            bool ok = request.EndsWith("\r\n\r\n");
            var h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A line with no header name, or a repeated name, fails the request.
            for (int i = 1; i < lines.Length; i++) { if (lines[i] == "") continue; int p = lines[i].IndexOf(':'); if (p < 1) { ok = false; break; } string k = lines[i].Substring(0, p); if (h.ContainsKey(k)) { ok = false; break; } h[k] = lines[i].Substring(p + 1).Trim(); }
            int slot = 0; for (int i = 1; i <= 3; i++) if (lines[0] == "POST /identity/" + i + " HTTP/1.1") slot = i;
            int length = 0;
            // All must hold: exact request line, Host with the bound port, the slot's token, an
            // Origin shaped like an extension ID if one is sent, JSON type, no chunking, and a
            // body of 1–512 bytes.
            ok = ok && slot > 0 && h.TryGetValue("Host", out var host) && host == "127.0.0.1:" + Port && h.TryGetValue("X-Velmevik-Slot", out var token) && token == Read(slot).token && (!h.TryGetValue("Origin", out var origin) || System.Text.RegularExpressions.Regex.IsMatch(origin, "^chrome-extension://[a-p]{32}$")) && h.TryGetValue("Content-Type", out var contentType) && contentType == "application/json" && !h.ContainsKey("Transfer-Encoding") && h.TryGetValue("Content-Length", out var lengthText) && int.TryParse(lengthText, out length) && length > 0 && length <= 512;
            if (ok) {
                // Reads exactly Content-Length bytes. An early close throws and no reply is sent.
                var rawBody = new byte[length]; int total = 0; while (total < length) { int read = stream.Read(rawBody, total, length - total); if (read <= 0) throw new IOException(); total += read; }
                // The strict decoder throws on invalid UTF-8; that, or a body that is not a JSON
                // object, leaves values null and is refused like any other failure.
                Dictionary<string, object> values; try { values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(rawBody)); } catch (Exception) { values = null; }
                // The body must be an object whose only member is a string nickname.
                string name = values != null && values.Count == 1 && values.ContainsKey("nickname") ? values["nickname"] as string : null;
                ok = ValidName(name);
                // The file is rewritten only when the nickname changes, but freshness is renewed
                // on every success. A failed save restores the old entry and answers 403.
                if (ok) lock (gate) { var old = entries[slot-1]; entries[slot-1] = new Entry { token = old.token, nickname = name, at = DateTime.UtcNow.ToString("o") }; try { if (old.nickname != name) Save(); fresh[slot-1] = DateTime.UtcNow; } catch { entries[slot-1] = old; ok = false; } }
            }
            // Every failure gets the same 403 with no detail.
            var bytes = Encoding.ASCII.GetBytes("HTTP/1.1 " + (ok ? "204 No Content" : "403 Forbidden") + "\r\nConnection: close\r\nCache-Control: no-store\r\nContent-Length: 0\r\n\r\n");
            stream.Write(bytes, 0, bytes.Length);
        }
    }
    public void Dispose() { stopped = true; listener.Stop(); }
    public sealed class Entry { public string token { get; set; } public string nickname { get; set; } public string at { get; set; } }
}
