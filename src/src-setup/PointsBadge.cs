/*
 * Shows one line of text in a borderless, always-on-top strip that is hidden from the taskbar and
 * can be dragged with the left mouse button. The same drag handlers go on both the form and its
 * fill-docked label. The label covers the whole client area and would otherwise take the mouse
 * events.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

sealed class PointsBadge : Form {
    Label label;
    bool dragging;
    Point dragStart;

    public PointsBadge() {
        FormBorderStyle = FormBorderStyle.None;
        TopMost = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        BackColor = Color.FromArgb(32, 32, 32);
        Size = new Size(150, 30);
        var wa = Screen.PrimaryScreen.WorkingArea;
        // The badge sits 24 px in from the working area's right and bottom edges. For example, a
        // 150x30 badge on a 1920x1040 working area lands at (1746, 986).
        Location = new Point(wa.Right - Width - 24, wa.Bottom - Height - 24);
        label = new Label {
            Dock = DockStyle.Fill,
            ForeColor = Color.White,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Microsoft YaHei UI", 9F),
            Text = "积分加载中…",
        };
        Controls.Add(label);
        Action<object, MouseEventArgs> down = (s, e) => {
            if (e.Button == MouseButtons.Left) { dragging = true; dragStart = e.Location; }
        };
        Action<object, MouseEventArgs> move = (s, e) => {
            if (dragging) {
                // dragStart is the grab point in client coordinates. Subtracting it from the
                // cursor's screen position keeps that point under the cursor while moving.
                var p = PointToScreen(e.Location);
                Location = new Point(p.X - dragStart.X, p.Y - dragStart.Y);
            }
        };
        Action<object, MouseEventArgs> up = (s, e) => { dragging = false; };
        MouseDown += (s, e) => down(s, e);
        MouseMove += (s, e) => move(s, e);
        MouseUp += (s, e) => up(s, e);
        label.MouseDown += (s, e) => down(s, e);
        label.MouseMove += (s, e) => move(s, e);
        label.MouseUp += (s, e) => up(s, e);
    }

    public void SetText(string text) {
        // Null or empty text is ignored, so the previous text stays visible.
        if (string.IsNullOrEmpty(text)) return;
        label.Text = text;
        // Width is the measured text plus 26 px of padding, never below 130. Text measuring 80 px
        // gives 130, and 140 px gives 166.
        Width = Math.Max(130, TextRenderer.MeasureText(text, label.Font).Width + 26);
    }
}
