using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

/// <summary>
/// Serves the latest published text as JSON to GET /snapshot on a loopback port, 18765 by default.
/// </summary>
public sealed class LocalBridge : IDisposable {
    private readonly TcpListener listener;
    private bool disposed;
    private readonly object gate = new object();
    private string text = "";
    private bool enabled;
    private string mode = "";
    private long revision;
    private DateTime updated = DateTime.UtcNow;
    public LocalBridge() : this(18765) {
    }

    public LocalBridge(int port) {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Serve();
    }
    /// <summary>
    /// Revision rises only when text or source changes, so pollers can skip repeats.
    /// </summary>
    public void Publish(string value, string source) {
        lock (gate) {
            if (value != text || mode != source) {
                revision++;
                text = value;
                mode = source;
                updated = DateTime.UtcNow;
            }
        }
    }
    /// <summary>
    /// Revision always rises so clients see the toggle. Disabling also clears the text.
    /// </summary>
    public void Enable(bool value) {
        lock (gate) {
            enabled = value;
            if (!value) text = "";
            revision++;
            updated = DateTime.UtcNow;
        }
    }
    private async Task Serve() {
        while (!disposed) {
            try {
                var client = await listener.AcceptTcpClientAsync();
                // Awaited, so connections are served one after another.
                await Task.Run(() => Respond(client));
            } catch {
                if (disposed) break;
            }
        }
    }
    private void Respond(TcpClient client) {
        using (client) {
            try {
                client.ReceiveTimeout = 2000;
                client.SendTimeout = 2000;
                using (var stream = client.GetStream()) {
                    // leaveOpen keeps the stream usable for writing the response.
                    var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, true);
                    string request = reader.ReadLine();
                    int headerLength = request == null ? 0 : request.Length;
                    string host = "", client_id = "", origin = "";
                    for (string line; (line = reader.ReadLine()) != null && line.Length > 0; ) {
                        headerLength += line.Length;
                        // Over 8192 header characters, or a line without a colon, drops the
                        // connection with no reply.
                        if (headerLength > 8192) return;
                        int colon = line.IndexOf(':');
                        if (colon < 0) return;
                        string name = line.Substring(0, colon).Trim(), value = line.Substring(colon + 1).Trim();
                        if (name.Equals("Host", StringComparison.OrdinalIgnoreCase)) host = value;
                        if (name.Equals("X-Collector-Client", StringComparison.OrdinalIgnoreCase)) client_id = value;
                        if (name.Equals("Origin", StringComparison.OrdinalIgnoreCase)) origin = value;
                    }
                    int status = 200;
                    string json;
                    if (request != "GET /snapshot HTTP/1.1" || host != "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port || client_id != "wechat-collector" || origin.Length > 0 && !origin.StartsWith("chrome-extension://", StringComparison.Ordinal)) {
                        status = 403;
                        json = "{\"error\":\"extension request required\"}";
                    } else lock (gate) json = new JavaScriptSerializer().Serialize(new {
                        enabled,
                        text = enabled ? text : "",
                        revision,
                        updatedAt = updated.ToString("o"),
                        mode
                    });
                    var body = Encoding.UTF8.GetBytes(json);
                    // Content-Length counts the UTF-8 bytes of the body.
                    var header = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + (status == 200 ? " OK" : " Forbidden") + "\r\nContent-Type: application/json; charset=utf-8\r\nCache-Control: no-store\r\nConnection: close\r\nContent-Length: " + body.Length + "\r\n\r\n");
                    stream.Write(header, 0, header.Length);
                    stream.Write(body, 0, body.Length);
                }
            } catch {
            }
        }
    }
    public void Dispose() {
        disposed = true;
        listener.Stop();
        // Clears the text so nothing is kept after shutdown.
        lock (gate) { text = ""; enabled = false; }
    }
}
