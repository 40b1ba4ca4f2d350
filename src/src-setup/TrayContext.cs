/*
 * Runs the tray mode: a notification icon with a menu, a draggable points badge, and a one-minute
 * timer. The token is read once at construction and reused for every refresh. RefreshPoints sends
 * one fetched string to the icon tooltip, the badge and a temp log. Each of those updates has its
 * own try block, so one failure does not stop the others.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

sealed class TrayContext : ApplicationContext {
    NotifyIcon icon;
    Timer timer;
    string token;
    PointsBadge badge;

    public TrayContext() {
        token = Config.ReadKey();
        // Only the token's length is logged, or 0 when it is null.
        try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "claude-relay-tray.log"), DateTime.Now.ToString("s") + " tray start, token len=" + (token == null ? 0 : token.Length) + "\r\n"); } catch {}
        icon = new NotifyIcon { Icon = SystemIcons.Application, Visible = true, Text = "Claude 中转站" };
        var menu = new ContextMenuStrip();
        menu.Items.Add("打开配置", null, (s, e) => {
            try { Process.Start(Path.Combine(Config.Home, "ClaudeRelaySetup.exe")); } catch { }
        });
        menu.Items.Add("刷新积分", null, (s, e) => RefreshPoints());
        menu.Items.Add("显示/隐藏积分浮窗", null, (s, e) => { try { badge.Visible = !badge.Visible; } catch { } });
        menu.Items.Add("退出", null, (s, e) => {
            try { icon.Visible = false; badge.Close(); } catch { }
            ExitThread();
        });
        icon.ContextMenuStrip = menu;
        icon.DoubleClick += (s, e) => { try { Process.Start(Path.Combine(Config.Home, "ClaudeRelaySetup.exe")); } catch { } };
        // If creation fails, the error is logged and badge stays null. RefreshPoints checks for
        // that.
        try { badge = new PointsBadge(); badge.Show(); } catch (Exception e) { Config.Log("badge failed: " + e.Message); }
        // A Forms timer ticks on the UI thread every 60,000 ms, so refreshes run one at a time
        // alongside the menu handlers.
        timer = new Timer { Interval = 60000 };
        timer.Tick += (s, e) => RefreshPoints();
        timer.Start();
        // Fills the tooltip and badge right away instead of waiting for the first tick.
        RefreshPoints();
    }

    void RefreshPoints() {
        string text = Config.FetchPoints(token);
        if (string.IsNullOrEmpty(text)) text = "积分未同步";
        // NotifyIcon.Text throws when the string exceeds its length limit, so a long text is
        // dropped here and the badge still updates.
        try { icon.Text = "Claude 中转站 · " + text; } catch { }
        try { if (badge != null) badge.SetText(text); } catch { }
        try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "claude-relay-tray.log"), DateTime.Now.ToString("s") + " " + text + "\r\n"); } catch { }
    }
}
