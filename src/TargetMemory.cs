using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Automation;

/// <summary>
/// Remembers a UI Automation element as its executable plus a top-down chain of class, ID and
/// control-type parts, and locates it again.
/// </summary>
public sealed class TargetMemory {
    public string Executable;
    public List<Part> Path;
    internal static string FilePath { get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelmeVikWechatCollector", "target.json"); } }
    static Part Describe(AutomationElement element) { var c = element.Current; return new Part { ClassName = c.ClassName, Id = c.AutomationId, Type = c.ControlType.Id }; }
    static bool Matches(AutomationElement element, Part part) { var c = element.Current; return c.ClassName == part.ClassName && c.AutomationId == part.Id && c.ControlType.Id == part.Type; }
    public static TargetMemory Save(AutomationElement element) {
        var path = new List<Part>(); var walker = TreeWalker.RawViewWalker; var current = element; bool top = false;
        int pid = element.Current.ProcessId; string exe = Process.GetProcessById(pid).MainModule.FileName;
        // Walks upward. Path[0] ends up as the top-level window just under the desktop root.
        for (int depth = 0; depth < 32; depth++) {
            var part = Describe(current); var parent = walker.GetParent(current);
            if (parent == null || parent.Equals(AutomationElement.RootElement)) { path.Insert(0, part); top = true; break; }
            int index = 0; var sibling = walker.GetFirstChild(parent);
            // Index counts earlier siblings that look the same, choosing among lookalikes. It is
            // -1 when the element is not found under its parent.
            while (sibling != null && !sibling.Equals(current)) { if (Matches(sibling, part)) index++; sibling = walker.GetNextSibling(sibling); }
            part.Index = sibling == null ? -1 : index; path.Insert(0, part); current = parent;
        }
        // Reaching 32 levels without the root throws rather than saving a truncated path.
        if (path.Count == 0 || !top) throw new Exception("控件层级过深，无法安全记忆");
        var memory = new TargetMemory { Executable = exe, Path = path };
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
        File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(memory)); return memory;
    }
    /// <summary>
    /// Any read or parse failure, or a record without a path or executable, yields null.
    /// </summary>
    public static TargetMemory Load() { try { var t = new JavaScriptSerializer().Deserialize<TargetMemory>(File.ReadAllText(FilePath)); return t.Path == null || t.Path.Count <= 0 || string.IsNullOrEmpty(t.Executable) ? null : t; } catch { return null; } }
    public AutomationElement Find() {
        var top = AutomationElement.RootElement.FindAll(TreeScope.Children, Condition.TrueCondition);
        AutomationElement found = null; var walker = TreeWalker.RawViewWalker;
        foreach (AutomationElement candidate in top) {
            // A window that disappears or whose process cannot be read is skipped.
            try {
                var root = candidate.Current;
                if (root.ClassName != Path[0].ClassName || root.ControlType.Id != Path[0].Type) continue;
                var exe = Process.GetProcessById(root.ProcessId).MainModule.FileName;
                if (!string.Equals(exe, Executable, StringComparison.OrdinalIgnoreCase)) continue;
                AutomationElement current = candidate;
                for (int d = 1; d < Path.Count && current != null; d++) {
                    var part = Path[d]; var child = walker.GetFirstChild(current); int seen = 0; int siblings = 0; current = null;
                    // Follows each part by its index among matching siblings, scanning at most 256
                    // children per level.
                    while (child != null && siblings++ < 256) { if (Matches(child, part)) { if (seen++ == part.Index) { current = child; break; } } child = walker.GetNextSibling(child); }
                }
                // If the path breaks or ends off-screen, falls back to a unique visible-leaf
                // search.
                if (current == null || current.Current.IsOffscreen) current = FindUniqueLeaf(candidate, walker);
                // Visible matches in two windows make the result ambiguous, so null is returned.
                if (current != null && !current.Current.IsOffscreen) { if (found != null) return null; found = current; }
            } catch { }
        }
        return found;
    }
    private AutomationElement FindUniqueLeaf(AutomationElement root, TreeWalker walker) {
        // Breadth-first search for visible matches of the last part. An empty remembered ID
        // matches any ID.
        var queue = new Queue<AutomationElement>(); queue.Enqueue(root); AutomationElement found = null; int scanned = 0; var wanted = Path[Path.Count - 1];
        while (queue.Count > 0 && scanned++ < 512) {
            var parent = queue.Dequeue(); var child = walker.GetFirstChild(parent);
            for (int siblings = 0; child != null && siblings++ < 256; child = walker.GetNextSibling(child)) {
                var candidate = child.Current;
                if (candidate.ClassName == wanted.ClassName && candidate.ControlType.Id == wanted.Type && (string.IsNullOrEmpty(wanted.Id) || candidate.AutomationId == wanted.Id) && !candidate.IsOffscreen) {
                    if (found != null) return null; found = child;
                }
                queue.Enqueue(child);
            }
        }
        // Succeeds only if the search ended within 512 parents with exactly one match. A cut-off
        // search yields null.
        return queue.Count == 0 ? found : null;
    }
    public sealed class Part { public string ClassName, Id; public int Type, Index; }
}
