/*
 * Collects an email, a password and an optional verification code, with a checkbox that switches
 * between register and login modes. UpdateMode keeps the send-code button, the main button's text
 * and the status hint in step with that checkbox. SendCode and Save run their Config calls on a
 * background task and update controls after each await, back on the UI thread. Each disables its
 * button while busy.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

sealed class SetupWindow : Form {
    TextBox email, pass, code;
    Label status;
    Button send, main;
    CheckBox register;

    public SetupWindow() {
        Text = "Claude 中转站 配置";
        ClientSize = new Size(620, 520);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Microsoft YaHei UI", 10F);
        BackColor = Color.White;
        Label("登录后使用 Claude 中转站", 30, 22, 540, 40, 18F);
        Label("用一个邮箱注册或登录，配置向导会为你写入专属访问凭证。\n首次安装会同时装好 Claude 官方客户端，约 1–3 分钟。", 30, 72, 560, 50, 9.5F);
        register = new CheckBox { Text = "首次使用，注册新账号", Left = 30, Top = 136, Width = 240, Height = 24 };
        register.CheckedChanged += (s, e) => UpdateMode();
        Controls.Add(register);
        Label("邮箱", 30, 176, 50, 22, 9.5F);
        email = Field(90, 172, 480, false, "you@example.com");
        Label("密码", 30, 216, 50, 22, 9.5F);
        pass = Field(90, 212, 480, true, "至少 8 位");
        Label("验证码", 30, 256, 60, 22, 9.5F);
        code = Field(90, 252, 300, false, "注册时填写邮件验证码");
        send = new Button { Text = "发送验证码", Left = 404, Top = 251, Width = 166, Height = 26, Enabled = false };
        send.Click += SendCode;
        Controls.Add(send);
        status = Label("填写后点击下方按钮。", 30, 300, 560, 70, 9.5F);
        main = new Button { Text = "登录并完成配置", Left = 330, Top = 420, Width = 260, Height = 38 };
        main.Click += Save; Controls.Add(main); AcceptButton = main;
        // Runs once at startup so the unchecked state sets the login wording.
        UpdateMode();
    }
    /// <summary>
    /// Returns the label so callers can keep it, as the constructor does for status.
    /// </summary>
    Label Label(string text, int x, int y, int w, int h, float size) {
        var l = new Label { Text = text, Left = x, Top = y, Width = w, Height = h, Font = new Font("Microsoft YaHei UI", size) };
        Controls.Add(l);
        return l;
    }
    /// <summary>
    /// When secret is true, typed characters are masked with the system password character.
    /// </summary>
    TextBox Field(int x, int y, int w, bool secret, string placeholder) {
        var t = new TextBox { Left = x, Top = y, Width = w, UseSystemPasswordChar = secret, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White };
        Controls.Add(t);
        return t;
    }
    void UpdateMode() {
        var reg = register.Checked;
        send.Enabled = reg;
        main.Text = reg ? "注册并完成配置" : "登录并完成配置";
        status.Text = reg ? "注册需要邮箱验证码，先点「发送验证码」。" : "填写已注册的邮箱和密码。";
    }
    async void SendCode(object sender, EventArgs e) {
        var mail = email.Text.Trim();
        if (!mail.Contains("@") || mail.Length < 5) { status.Text = "请先填写有效邮箱。"; return; }
        send.Enabled = false; status.Text = "正在发送验证码…";
        try {
            await Task.Run(() => Config.SendCode(mail));
            status.Text = "验证码已发送，请查收邮件（含垃圾箱）。";
            // After a successful send, the button stays disabled for 60 one-second ticks and shows
            // the seconds left. At zero it stops the timer, restores its label and is enabled
            // again. If sending fails, the catch re-enables it at once.
            countdown = 60;
            timer = new Timer();
            timer.Interval = 1000;
            timer.Tick += (s, ev) => {
                countdown--;
                if (countdown <= 0) { timer.Stop(); send.Enabled = true; send.Text = "发送验证码"; }
                else send.Text = countdown + "s";
            };
            timer.Start();
        } catch (Exception ex) { status.Text = ex.Message; send.Enabled = true; }
    }
    int countdown;
    Timer timer;
    async void Save(object sender, EventArgs e) {
        var mail = email.Text.Trim();
        var pw = pass.Text;
        var cd = code.Text.Trim();
        if (!mail.Contains("@")) { status.Text = "请输入有效邮箱。"; return; }
        if (pw.Length < 8) { status.Text = "密码至少 8 位。"; return; }
        // Setup stops if a process of that name runs in the current Windows session. Processes in
        // other users' sessions do not block it.
        if (Process.GetProcessesByName("Claude").Any(p => p.SessionId == Process.GetCurrentProcess().SessionId)) { status.Text = "请先从菜单退出 Claude，再点击安装，避免覆盖运行中的配置。"; return; }
        main.Enabled = false;
        status.Text = register.Checked ? "正在注册并安装（可能需要数分钟）…" : "正在登录并安装（可能需要数分钟）…";
        // Any exception from the work below is logged and shown both in status and in a warning
        // box. The finally block re-enables the main button in every case.
        try {
            // When registering, the returned key is applied and the registration's quota text is
            // returned. When logging in, ApplyAll does both steps and returns its own quota text.
            var quotaText = await Task.Run(() => {
                if (register.Checked) {
                    var reg = Config.RegisterApp(mail, pw, cd);
                    Config.ApplyWithToken(reg.Key);
                    return reg.QuotaText;
                }
                return Config.ApplyAll(mail, pw);
            });
            status.Text = string.IsNullOrEmpty(quotaText) ? "配置完成，正在打开 Claude…" : "配置完成，" + quotaText + "。正在打开 Claude…";
            // StartTray runs on the UI thread between the two background steps. Launch is then
            // awaited on a worker thread so the window stays responsive.
            Config.StartTray();
            await Task.Run(() => Config.Launch());
        } catch (Exception ex) { Config.Log("error: " + ex.Message); status.Text = "未完成：" + ex.Message; MessageBox.Show(this, ex.Message, "安装提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        finally { main.Enabled = true; }
    }
}
