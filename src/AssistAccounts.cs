using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Text;

/// <summary>
/// The three helper accounts: runs the nickname service and opens each account in a browser
/// profile of its own, with its plug-in config, under the program's data folder (the folder of
/// TargetMemory's target.json, which also holds identity-history.json).
/// </summary>
public sealed class AssistAccounts {
    static string Root { get { return Path.GetDirectoryName(TargetMemory.FilePath); } }
    /// <summary>The running nickname service; null until StartIdentity succeeds.</summary>
    public AssistIdentity Identity { get; private set; }
    /// <summary>Starts the service once; while one runs it does nothing. A failure throws, and the next poll tries again.</summary>
    public void StartIdentity(int port) { if (Identity == null) Identity = new AssistIdentity(Root, port); }
    public void StopIdentity() { if (Identity != null) { Identity.Dispose(); Identity = null; } }
    /// <summary>
    /// Copies the built-in plug-in (the plugin folder beside the program) into the slot's plug-in
    /// folder, writes the slot's config there as slot-config.js, and starts the browser that the
    /// BrowserPath setting names on the slot's profile with that plug-in loaded.
    /// </summary>
    public void Open(int slot) {
        var identity = Identity; if (identity == null) throw new InvalidOperationException("昵称服务尚未启动，请稍后再试。");
        string home = Path.Combine(Root, "account" + slot), profile = Path.Combine(home, "profile"), plugin = Path.Combine(home, "plugin"), builtIn = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugin");
        Directory.CreateDirectory(profile); Directory.CreateDirectory(plugin);
        if (Directory.Exists(builtIn)) foreach (var file in Directory.GetFiles(builtIn, "*", SearchOption.AllDirectories)) { var to = Path.Combine(plugin, file.Substring(builtIn.Length).TrimStart(Path.DirectorySeparatorChar)); Directory.CreateDirectory(Path.GetDirectoryName(to)); File.Copy(file, to, true); }
        File.WriteAllText(Path.Combine(plugin, "slot-config.js"), identity.Config(slot), new UTF8Encoding(false));
        string browser = ConfigurationManager.AppSettings["BrowserPath"];
        try { Process.Start(new ProcessStartInfo(browser, "--user-data-dir=\"" + profile + "\" --load-extension=\"" + plugin + "\" --no-first-run --new-window") { UseShellExecute = false }); }
        catch (Win32Exception) { throw new Exception("无法打开浏览器：" + browser + "，请检查 BrowserPath 设置。"); }
    }
}
