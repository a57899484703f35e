using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// The window's flat button; callers set its colours and font.
/// </summary>
public class CollectorButton : Button {
    public CollectorButton() { FlatStyle = FlatStyle.Flat; FlatAppearance.BorderColor = Color.FromArgb(52, 52, 62); UseVisualStyleBackColor = false; Cursor = Cursors.Hand; }
}

/// <summary>
/// The status text. Observed sees every Text that is set, repeats included, because the connection
/// badge counts each read as a sign of life.
/// </summary>
public class CollectorStatusLabel : Label {
    public Action<string> Observed;
    public override string Text { get { return base.Text; } set { base.Text = value; if (Observed != null) Observed(value); } }
}

/// <summary>
/// The logo mark in the header: a rounded accent square holding a small sound wave.
/// </summary>
public class CollectorMark : Control {
    public CollectorMark() { DoubleBuffered = true; Size = new Size(40, 40); }
    protected override void OnPaint(PaintEventArgs e) {
        var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; int side = Math.Min(Width, Height) - 1;
        using (var path = CollectorTheme.Rounded(new Rectangle(0, 0, side, side), side / 4)) using (var fill = new SolidBrush(CollectorTheme.Accent)) g.FillPath(fill, path);
        int[] bars = { 30, 60, 90, 55, 35 }; float w = side / 11f;
        for (int i = 0; i < bars.Length; i++) { float h = side * bars[i] / 140f; g.FillRectangle(Brushes.White, side * 0.5f + (i - 2) * w * 1.8f - w / 2, (side - h) / 2, w, h); }
    }
}

/// <summary>
/// The connection badge: its Text beside a dot, green while Connected, muted otherwise.
/// </summary>
public class CollectorBadge : Control {
    public bool Connected;
    public CollectorBadge() { DoubleBuffered = true; ResizeRedraw = true; }
    protected override void OnPaint(PaintEventArgs e) {
        var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; var color = Connected ? CollectorTheme.Green : CollectorTheme.Muted;
        using (var path = CollectorTheme.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), (Height - 1) / 2)) using (var fill = new SolidBrush(CollectorTheme.Surface)) using (var line = new Pen(Color.FromArgb(90, color))) { g.FillPath(fill, path); g.DrawPath(line, path); }
        using (var dot = new SolidBrush(color)) g.FillEllipse(dot, 14, Height / 2 - 4, 8, 8);
        TextRenderer.DrawText(g, Text, Font, new Rectangle(30, 0, Width - 36, Height), Connected ? CollectorTheme.Text : CollectorTheme.Muted, TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
    }
}

/// <summary>
/// A panel on the Surface colour.
/// </summary>
public class CollectorSurface : TableLayoutPanel {
    public CollectorSurface() { BackColor = CollectorTheme.Surface; }
}

/// <summary>
/// One account row; Separator draws a line under it, between the padding.
/// </summary>
public class CollectorAccountRow : TableLayoutPanel {
    public bool Separator;
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        if (Separator) using (var line = new Pen(CollectorTheme.Background)) e.Graphics.DrawLine(line, Padding.Left, Height - 1, Width - Padding.Right, Height - 1);
    }
}
