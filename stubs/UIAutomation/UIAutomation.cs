// Stand-in for Windows' UI Automation (System.Windows.Automation, which Windows gives in
// UIAutomationClient and UIAutomationTypes), built where the OS lacks it. It is not the real
// library: it stands for a Windows desktop whose top-level windows are read from the JSON file that
// the COLLECTOR_DESKTOP environment variable names, followed by this process's own open forms. The
// file is read again when it changes, and the registered handlers are raised then. Only the members
// that the collector calls are here.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace System.Windows.Automation {
    /// <summary>
    /// One node of the stand-in desktop, in the shape the JSON file gives it. Bounds is x, y,
    /// width, height in screen pixels; Text and Value, when present, are what TextPattern and
    /// ValuePattern read.
    /// </summary>
    sealed class DesktopNode {
        public string ClassName = "", AutomationId = "", Name = "", ControlType = "Custom", Text, Value;
        public int ProcessId; public bool IsOffscreen; public double[] Bounds;
        public List<DesktopNode> Children = new List<DesktopNode>();
        internal Rect Rect { get { return Bounds != null && Bounds.Length == 4 ? new Rect(Bounds[0], Bounds[1], Bounds[2], Bounds[3]) : Rect.Empty; } }
        internal string Key { get { return ClassName + "|" + ControlType; } }
    }

    /// <summary>The desktop file: a line that says what it is, and the top-level windows, topmost first.</summary>
    sealed class DesktopFile { public string About; public List<DesktopNode> Windows = new List<DesktopNode>(); }

    /// <summary>
    /// Holds the desktop read from the file and polls the file every 250 ms. A file that does not
    /// parse (caught mid-write) keeps the old tree until the next poll.
    /// </summary>
    static class Desktop {
        static readonly string file = Environment.GetEnvironmentVariable("COLLECTOR_DESKTOP");
        static volatile List<DesktopNode> windows = new List<DesktopNode>();
        static string lastText; static int polling;
        static readonly int pid = Diagnostics.Process.GetCurrentProcess().Id;
        static readonly System.Threading.Timer poll = new System.Threading.Timer(_ => { if (System.Threading.Interlocked.Exchange(ref polling, 1) == 0) try { if (Reload()) Automation.Raise(); } finally { polling = 0; } }, null, 250, 250);
        static Desktop() { Reload(); }
        static bool Reload() {
            try {
                string text = string.IsNullOrEmpty(file) || !File.Exists(file) ? "{}" : File.ReadAllText(file);
                if (text == lastText) return false;
                windows = new JavaScriptSerializer().Deserialize<DesktopFile>(text).Windows ?? new List<DesktopNode>(); lastText = text; return true;
            } catch { return false; }
        }
        /// <summary>
        /// The desktop root: the file's windows first (the first is topmost), then this process's
        /// forms, which the real desktop shows too.
        /// </summary>
        internal static DesktopNode Root() {
            var root = new DesktopNode { ClassName = "#32769", ControlType = "Pane", Name = "桌面", Children = new List<DesktopNode>(windows) };
            try { foreach (var f in Application.OpenForms.Cast<Form>().ToArray()) root.Children.Add(new DesktopNode { ClassName = "WindowsForms10.Window.8.app", ControlType = "Window", Name = f.Text, ProcessId = pid, IsOffscreen = !f.Visible, Bounds = new double[] { f.Left, f.Top, f.Width, f.Height } }); } catch (InvalidOperationException) { }
            return root;
        }
    }

    /// <summary>
    /// An element is its index path from the desktop root; it is looked up again on every use, and
    /// throws ElementNotAvailableException once that path no longer leads to a node of the same
    /// class and type.
    /// </summary>
    public sealed class AutomationElement {
        readonly int[] path; readonly string key;
        AutomationElement(int[] path, DesktopNode node) { this.path = path; key = path.Length == 0 ? null : node.Key; }
        public static readonly AutomationProperty NameProperty = new AutomationProperty();
        public static AutomationElement RootElement { get { return new AutomationElement(new int[0], null); } }
        internal DesktopNode Node { get { return Resolve(path.Length); } }
        DesktopNode Resolve(int depth) {
            var node = Desktop.Root();
            for (int i = 0; i < depth; i++) { if (path[i] >= node.Children.Count) throw new ElementNotAvailableException(); node = node.Children[path[i]]; }
            if (depth == path.Length && key != null && node.Key != key) throw new ElementNotAvailableException();
            return node;
        }
        internal AutomationElement Child(int index) { var node = Node; return index < node.Children.Count ? new AutomationElement(path.Concat(new[] { index }).ToArray(), node.Children[index]) : null; }
        internal AutomationElement Parent() { return path.Length == 0 ? null : new AutomationElement(path.Take(path.Length - 1).ToArray(), Resolve(path.Length - 1)); }
        internal AutomationElement NextSibling() { return path.Length == 0 ? null : Parent().Child(path[path.Length - 1] + 1); }
        public AutomationElementInformation Current { get { return new AutomationElementInformation(Node); } }
        /// <summary>
        /// The deepest visible element whose bounds hold the point, searching windows from the
        /// top; the desktop root when none does.
        /// </summary>
        public static AutomationElement FromPoint(Point pt) {
            var element = RootElement;
            for (var next = element; next != null; ) {
                element = next; next = null; var children = element.Node.Children;
                for (int i = 0; i < children.Count && next == null; i++) if (!children[i].IsOffscreen && children[i].Rect.Contains(pt)) next = element.Child(i);
            }
            return element;
        }
        public AutomationElementCollection FindAll(TreeScope scope, Condition condition) { var found = new List<AutomationElement>(); Collect(this, scope, found); return new AutomationElementCollection(found); }
        static void Collect(AutomationElement element, TreeScope scope, List<AutomationElement> found) {
            if ((scope & TreeScope.Element) != 0) found.Add(element);
            if ((scope & (TreeScope.Children | TreeScope.Descendants)) == 0) return;
            for (var child = element.Child(0); child != null; child = child.NextSibling()) Collect(child, (scope & TreeScope.Descendants) != 0 ? TreeScope.Subtree : TreeScope.Element, found);
        }
        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject) {
            var node = Node;
            patternObject = pattern == TextPattern.Pattern && node.Text != null ? new TextPattern(this) : pattern == ValuePattern.Pattern && node.Value != null ? (object)new ValuePattern(this) : null;
            return patternObject != null;
        }
        public override bool Equals(object obj) { var other = obj as AutomationElement; return other != null && other.path.SequenceEqual(path); }
        public override int GetHashCode() { return path.Aggregate(17, (h, i) => h * 31 + i); }

        public struct AutomationElementInformation {
            readonly DesktopNode node;
            internal AutomationElementInformation(DesktopNode node) { this.node = node; }
            public string ClassName { get { return node.ClassName; } }
            public string AutomationId { get { return node.AutomationId; } }
            public string Name { get { return node.Name; } }
            public ControlType ControlType { get { return ControlType.ByName(node.ControlType); } }
            public int ProcessId { get { return node.ProcessId; } }
            public bool IsOffscreen { get { return node.IsOffscreen; } }
            public Rect BoundingRectangle { get { return node.Rect; } }
        }
    }

    public sealed class AutomationElementCollection : IEnumerable {
        readonly List<AutomationElement> items;
        internal AutomationElementCollection(List<AutomationElement> items) { this.items = items; }
        public int Count { get { return items.Count; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public sealed class TreeWalker {
        public static readonly TreeWalker RawViewWalker = new TreeWalker();
        public AutomationElement GetParent(AutomationElement element) { return element.Parent(); }
        public AutomationElement GetFirstChild(AutomationElement element) { return element.Child(0); }
        public AutomationElement GetNextSibling(AutomationElement element) { return element.NextSibling(); }
    }

    /// <summary>
    /// Control types by Windows' ids; a name the file gives that is not listed here reads as Custom.
    /// </summary>
    public sealed class ControlType {
        public int Id { get; private set; }
        public string ProgrammaticName { get; private set; }
        ControlType(int id, string name) { Id = id; ProgrammaticName = "ControlType." + name; }
        public static readonly ControlType Button = new ControlType(50000, "Button"), Image = new ControlType(50006, "Image"), Menu = new ControlType(50009, "Menu"),
            Text = new ControlType(50020, "Text"), Custom = new ControlType(50025, "Custom"), Group = new ControlType(50026, "Group"),
            Window = new ControlType(50032, "Window"), Pane = new ControlType(50033, "Pane");
        internal static ControlType ByName(string name) { var field = typeof(ControlType).GetField(name ?? ""); return field == null ? Custom : (ControlType)field.GetValue(null); }
    }

    [Flags] public enum TreeScope { Element = 1, Children = 2, Descendants = 4, Subtree = 7 }
    public class Condition { public static readonly Condition TrueCondition = new Condition(); }
    public sealed class AutomationPattern { }
    public sealed class AutomationEvent { }
    public sealed class AutomationProperty { }

    public sealed class TextPattern {
        public static readonly AutomationPattern Pattern = new AutomationPattern();
        public static readonly AutomationEvent TextChangedEvent = new AutomationEvent();
        readonly AutomationElement element;
        internal TextPattern(AutomationElement element) { this.element = element; }
        public TextPatternRange DocumentRange { get { return new TextPatternRange(element); } }
    }
    public sealed class TextPatternRange {
        readonly AutomationElement element;
        internal TextPatternRange(AutomationElement element) { this.element = element; }
        /// <summary>maxLength -1 reads the whole text.</summary>
        public string GetText(int maxLength) { string text = element.Node.Text ?? ""; return maxLength < 0 || text.Length <= maxLength ? text : text.Substring(0, maxLength); }
    }
    public sealed class ValuePattern {
        public static readonly AutomationPattern Pattern = new AutomationPattern();
        public static readonly AutomationProperty ValueProperty = new AutomationProperty();
        readonly AutomationElement element;
        internal ValuePattern(AutomationElement element) { this.element = element; }
        public ValuePatternInformation Current { get { return new ValuePatternInformation { Value = element.Node.Value ?? "" }; } }
        public struct ValuePatternInformation { public string Value { get; internal set; } }
    }

    public delegate void AutomationEventHandler(object sender, EventArgs e);
    public delegate void AutomationPropertyChangedEventHandler(object sender, EventArgs e);

    /// <summary>
    /// Keeps the registered handlers and raises each one, on the poll's thread, after the desktop
    /// file changed, while its element still exists.
    /// </summary>
    public static class Automation {
        static readonly List<KeyValuePair<AutomationElement, Delegate>> handlers = new List<KeyValuePair<AutomationElement, Delegate>>();
        static void Add(AutomationElement element, Delegate handler) { var unused = element.Node; lock (handlers) handlers.Add(new KeyValuePair<AutomationElement, Delegate>(element, handler)); }
        static void Remove(AutomationElement element, Delegate handler) { lock (handlers) handlers.RemoveAll(h => h.Key.Equals(element) && h.Value == handler); }
        public static void AddAutomationEventHandler(AutomationEvent eventId, AutomationElement element, TreeScope scope, AutomationEventHandler eventHandler) { Add(element, eventHandler); }
        public static void RemoveAutomationEventHandler(AutomationEvent eventId, AutomationElement element, AutomationEventHandler eventHandler) { Remove(element, eventHandler); }
        public static void AddAutomationPropertyChangedEventHandler(AutomationElement element, TreeScope scope, AutomationPropertyChangedEventHandler eventHandler, params AutomationProperty[] properties) { Add(element, eventHandler); }
        public static void RemoveAutomationPropertyChangedEventHandler(AutomationElement element, AutomationPropertyChangedEventHandler eventHandler) { Remove(element, eventHandler); }
        internal static void Raise() {
            KeyValuePair<AutomationElement, Delegate>[] current; lock (handlers) current = handlers.ToArray();
            foreach (var h in current) try { var unused = h.Key.Node; h.Value.DynamicInvoke(h.Key, EventArgs.Empty); } catch (Exception) { }
        }
    }

    public class ElementNotAvailableException : InvalidOperationException {
        public ElementNotAvailableException() : base("控件已不存在") { }
    }
}
