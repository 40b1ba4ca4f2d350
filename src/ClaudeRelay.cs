/*
 * Sets up a Windows machine so a packaged desktop chat app sends its requests through a relay
 * gateway. It installs the app package if it is missing, checking its signature first. It then
 * places this executable as a credential helper, stores an account token for the current user, and
 * rewrites the app's JSON configuration to select a gateway profile. The token comes from the
 * gateway's /relay endpoints, through login or registration. Package queries, installs, shortcuts
 * and ACL changes all run through hidden PowerShell, and every path and URL derives from the Home
 * and GatewayBase values fixed by the static constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Net;
using System.Linq;

/// <summary>
/// Static helpers shared by the installer UI and the tray mode; all state is the three static
/// fields set once when the class is first touched.
/// </summary>
internal static class Config
{
    /// <summary>
    /// Identifier of the gateway profile, used as its entry id, as its file name in configLibrary
    /// and as the appliedId value.
    /// </summary>
    public const string Id = "8f2a6c31-4b7d-4e19-9a52-7c0d1e6b3a88";
    /// <summary>
    /// Default gateway root; the static constructor may replace it, and both Api and the written
    /// profile read it afterwards.
    /// </summary>
    public static string GatewayBase = "https://gateway.example";
    public static string Home;
    public static JavaScriptSerializer Json;

    /// <summary>
    /// Fixes Home and GatewayBase before any other member runs; a non-empty environment variable
    /// overrides each default, while an empty one is ignored.
    /// </summary>
    static Config()
    {
        Home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClaudeRelaySetup");
        Json = new JavaScriptSerializer();
        string o = Environment.GetEnvironmentVariable("CLAUDE_RELAY_HOME");
        if (!string.IsNullOrEmpty(o)) { Home = o; }
        o = Environment.GetEnvironmentVariable("CLAUDE_RELAY_GATEWAY");
        if (!string.IsNullOrEmpty(o)) { GatewayBase = o; }
    }
    /// <summary>
    /// Builds a single-quoted PowerShell literal by doubling embedded quotes, e.g. O'Neil becomes
    /// 'O''Neil', so paths can be spliced into scripts without ending the string early.
    /// </summary>
    public static string Q(string s) { return "'" + s.Replace("'", "''") + "'"; }
    /// <summary>
    /// Best-effort append to a log in the temp folder with a sortable timestamp; write errors are
    /// swallowed so logging can never abort setup.
    /// </summary>
    public static void Log(string s)
    {
        try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "claude-relay-setup.log"), DateTime.Now.ToString("s") + " " + s + "\r\n"); }
        catch { }
    }
    /// <summary>
    /// Runs a script in a hidden PowerShell and returns its trimmed stdout; the Stop preference
    /// turns script errors into a non-zero exit, which becomes an exception here.
    /// </summary>
    public static string RunPS(string script)
    {
        // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode yields,
        // so quotes and non-ASCII paths need no command-line escaping.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes("$ErrorActionPreference='Stop'; $ProgressPreference='SilentlyContinue'; " + script));
        var p = new Process();
        p.StartInfo = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -EncodedCommand " + encoded)
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        p.Start();
        // Both streams are drained asynchronously before waiting; waiting first could deadlock
        // once the child fills an unread pipe buffer.
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        // 180000 ms is a three-minute limit, after which the process is killed and setup fails.
        if (!p.WaitForExit(180000))
        {
            try { p.Kill(); }
            catch { }
            throw new Exception("安装等待超时，请检查 Windows 安装服务后重试。");
        }
        Task.WaitAll(stdout, stderr);
        if (p.ExitCode != 0)
        {
            // Only the first 900 characters of stderr go into the message, keeping the error shown
            // to the user short.
            throw new Exception("Windows 安装操作未成功：" + stderr.Result.Substring(0, Math.Min(900, stderr.Result.Length)));
        }
        return stdout.Result.Trim();
    }
    /// <summary>
    /// Atomic JSON save: the data goes to a uniquely named temp file beside the target and is then
    /// swapped in, so a crash leaves either the old or the new file, never a half-written one.
    /// </summary>
    public static void Write(string path, object obj)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // UTF-8 without a byte-order mark.
        File.WriteAllText(tmp, Json.Serialize(obj), new UTF8Encoding(false));
        if (File.Exists(path)) { File.Replace(tmp, path, null); } else { File.Move(tmp, path); }
    }
    /// <summary>
    /// A missing file reads as an empty object, so first-time setup works; a file that parses to
    /// anything other than a JSON object throws, so Apply stops before overwriting it.
    /// </summary>
    public static Dictionary<string, object> Read(string path)
    {
        if (!File.Exists(path)) { return new Dictionary<string, object>(); }
        var parsed = Json.DeserializeObject(File.ReadAllText(path)) as Dictionary<string, object>;
        if (parsed == null) { throw new Exception("已有配置格式不正确，未覆盖原配置。"); }
        return parsed;
    }
    /// <summary>
    /// Builds the gateway profile: bearer auth whose token comes from running the helper executable
    /// with --credential, model discovery off, and a fixed list of three model names with display
    /// labels.
    /// </summary>
    public static Dictionary<string, object> Profile(string helper)
    {
        return new Dictionary<string, object> {
            {"inferenceProvider","gateway"},
            {"inferenceGatewayBaseUrl",GatewayBase},
            {"inferenceGatewayAuthScheme","bearer"},
            {"inferenceCredentialKind","helper-script"},
            {"inferenceCredentialHelper",helper},
            {"inferenceCredentialHelperArgs",new string[]{"--credential"}},
            {"modelDiscoveryEnabled",false},
            {"inferenceModels",new Dictionary<string,object>[]{
                new Dictionary<string,object>{{"name","relay-sonnet-4-5"},{"labelOverride","Claude Sonnet 4.5"}},
                new Dictionary<string,object>{{"name","relay-fable-5-2"},{"labelOverride","Claude Fable 5.2"}},
                new Dictionary<string,object>{{"name","relay-opus-5-5"},{"labelOverride","Claude Opus 5.5"}}
            }},
            {"chatTabEnabled",true},{"coworkTabEnabled",true},{"isClaudeCodeForDesktopEnabled",true}
        };
    }
    /// <summary>
    /// Merges the gateway profile into the app's config folder at root, reading and validating all
    /// three existing files before any backup or write.
    /// </summary>
    public static void Apply(string root, string helper)
    {
        string lib = Path.Combine(root, "configLibrary"); Directory.CreateDirectory(lib);
        string meta = Path.Combine(lib, "_meta.json"); string desk = Path.Combine(root, "claude_desktop_config.json");
        string cfg = Path.Combine(root, "config.json");
        var m = Read(meta); var d = Read(desk); var c = Read(cfg);
        var entries = new List<object>();
        // An entries value that is not an array throws instead of being dropped.
        if (m.ContainsKey("entries")) { var es = m["entries"] as object[]; if (es == null) { throw new Exception("已有配置列表格式不正确，未覆盖原配置。"); } entries.AddRange(es); }
        bool listed = false;
        // Running setup again adds no duplicate entry; the profile is listed once per Id.
        foreach (var e in entries) { var em = e as Dictionary<string, object>; if (em == null) { throw new Exception("已有配置条目格式不正确。"); } if (em.ContainsKey("id") && (string)em["id"] == Id) { listed = true; } }
        if (!listed) { entries.Add(new Dictionary<string, object> { { "id", Id }, { "name", "Claude 中转站（一键配置）" } }); }
        // Each run backs up into a new GUID-named folder, so earlier backups are never
        // overwritten; only the files that already exist are copied.
        string backup = Path.Combine(root, "relay-setup-backup-" + Guid.NewGuid().ToString());
        Directory.CreateDirectory(backup);
        foreach (string f in new[] { meta, desk, cfg }) { if (File.Exists(f)) { File.Copy(f, Path.Combine(backup, Path.GetFileName(f))); } }
        // Marks the profile as applied, drops hybridPointer, and sets deployment mode and locale;
        // all other keys in the three files are kept.
        m["appliedId"] = Id; m["entries"] = entries; m.Remove("hybridPointer"); d["deploymentMode"] = "3p"; c["locale"] = "zh-CN";
        // The profile file is written first and _meta.json last, so the file named by appliedId is
        // already on disk when meta points at it.
        Write(Path.Combine(lib, Id + ".json"), Profile(helper)); Write(desk, d); Write(cfg, c); Write(meta, m);
    }
    /// <summary>
    /// Stores the token encrypted for the current Windows user, falling back to an ACL-restricted
    /// plaintext file only when encryption fails.
    /// </summary>
    public static void SaveKey(string key)
    {
        Directory.CreateDirectory(Home);
        string file = Path.Combine(Home, "credential.dat");
        string txtBackup = Path.Combine(Home, "credential.txt");
        // DPAPI 主路径：写 credential.dat（密文），并删除旧的明文 credential.txt
        try
        {
            byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(key), null, DataProtectionScope.CurrentUser);
            // Same temp-then-replace pattern as Write, so an existing credential.dat is swapped
            // rather than truncated.
            string tmp = file + ".tmp"; File.WriteAllBytes(tmp, cipher);
            if (File.Exists(file)) { File.Replace(tmp, file, null); } else { File.Move(tmp, file); }
            File.Delete(txtBackup);
        }
        catch (Exception e)
        {
            Log("dpapi failed: " + e.Message);
            // DPAPI 不可用时才写明文备份并收紧 ACL，ReadKey 从 credential.txt 读取；收紧失败则删掉明文并报错
            try
            {
                File.WriteAllText(txtBackup, key, new UTF8Encoding(false));
                // The new ACL turns off inheritance, discards inherited rules and grants
                // FullControl to the current user alone.
                RunPS("$p=" + Q(txtBackup) + "; $acl=New-Object System.Security.AccessControl.FileSecurity; $acl.SetAccessRuleProtection($true,$false); $u=[System.Security.Principal.WindowsIdentity]::GetCurrent().Name; $acl.AddAccessRule((New-Object System.Security.AccessControl.FileSystemAccessRule($u,'FullControl','Allow'))); Set-Acl -Path $p -AclObject $acl");
            }
            catch (Exception e2) { Log("acl txt failed: " + e2.Message); File.Delete(txtBackup); throw; }
        }
    }
    /// <summary>
    /// Returns the stored token, trying the encrypted file, then the plaintext file, and finally an
    /// empty string, which callers treat as not configured.
    /// </summary>
    public static string ReadKey()
    {
        string file = Path.Combine(Home, "credential.dat");
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser)); }
        catch { try { return File.ReadAllText(Path.Combine(Home, "credential.txt"), Encoding.UTF8); } catch { return ""; } }
    }
    /// <summary>
    /// Copies an embedded resource to path; a name absent from the assembly throws with a message
    /// asking for the full installer.
    /// </summary>
    public static void Extract(string name, string path)
    {
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        {
            if (s == null) { throw new Exception("未找到内置安装文件，请使用完整安装包。"); }
            using (FileStream f = File.Create(path)) { s.CopyTo(f); }
        }
    }
    /// <summary>
    /// Family name of the first installed package named Claude for this user, or an empty string
    /// when none is registered; callers test its length.
    /// </summary>
    public static string Package()
    { return RunPS("Get-AppxPackage -Name Claude | Select-Object -First 1 -ExpandProperty PackageFamilyName"); }
    /// <summary>
    /// Ensures the app package is registered for the current user, doing nothing if Package already
    /// finds it.
    /// </summary>
    public static void InstallClaude()
    {
        if (Package().Length > 0) { Log("claude already installed"); return; }
        string tmp = Path.Combine(Path.GetTempPath(), "ClaudeRelay-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmp);
        try
        {
            string msix = Path.Combine(tmp, "Claude.msix"); Extract("Claude.msix", msix);
            // The script throws unless the Authenticode status is Valid and the signer subject
            // matches the expected publisher, so an unverified package is never passed to
            // Add-AppxPackage.
            string add = "$ErrorActionPreference='Stop'; $p=" + Q(msix) + "; $s=Get-AuthenticodeSignature -LiteralPath $p; if($s.Status -ne 'Valid' -or $s.SignerCertificate.Subject -notmatch 'Anthropic'){throw 'Claude package signature validation failed'}; Add-AppxPackage -Path $p";
            bool admin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            if (admin) { RunPS(add); }
            else
            {
                string err = Path.Combine(tmp, "install-error.txt");
                // The elevated run uses shell execute, whose output cannot be redirected, so the
                // script reports failure through its exit code and writes the exception text to
                // install-error.txt.
                string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes("try { " + add + "; exit 0 } catch { $_.Exception.Message | Out-File -Encoding utf8 " + Q(err) + "; exit 1 }"));
                using (Process proc = Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -EncodedCommand " + encoded) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden }))
                {
                    proc.WaitForExit();
                    if (proc.ExitCode != 0) { throw new Exception(File.Exists(err) ? File.ReadAllText(err) : "Windows 安装未完成，请允许系统安装提示后重试。"); }
                }
            }
            // Re-checked after installing: an elevated install done under another account
            // registers the package for that account, not for this user.
            if (Package().Length == 0) { throw new Exception("Claude 未注册到当前用户。请使用自己的 Windows 管理员账户运行安装包。"); }
            Log("claude installed");
        }
        finally { try { Directory.Delete(tmp, true); } catch { } }
    }
    /// <summary>
    /// Puts the helper executable under Home, either from an embedded resource or as a copy of the
    /// running file, adds desktop and Start-menu shortcuts, and returns its path for the profile.
    /// </summary>
    public static string InstallHelper()
    {
        Directory.CreateDirectory(Home);
        string helper = Path.Combine(Home, "ClaudeRelaySetup.exe");
        if (Assembly.GetExecutingAssembly().GetManifestResourceNames().Contains("SetupHelper.exe")) { Extract("SetupHelper.exe", helper); }
        else if (!string.Equals(Assembly.GetExecutingAssembly().Location, helper, StringComparison.OrdinalIgnoreCase)) { File.Copy(Assembly.GetExecutingAssembly().Location, helper, true); }
        string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        RunPS("$w=New-Object -ComObject WScript.Shell; $s=$w.CreateShortcut(" + Q(Path.Combine(desk, "Claude 中转站 配置.lnk")) + "); $s.TargetPath=" + Q(helper) + "; $s.Save(); $s=$w.CreateShortcut(" + Q(Path.Combine(programs, "Claude 中转站 配置.lnk")) + "); $s.TargetPath=" + Q(helper) + "; $s.Save()");
        return helper;
    }
    public static void Launch()
    { string p = Package(); if (p.Length == 0) { throw new Exception("未找到 Claude，请重新运行完整安装包。"); } Process.Start("explorer.exe", "shell:AppsFolder\\" + p + "!Claude"); }

    // ---- 中转站账密登录/注册 ----
    public static string UsernameFor(string email)
    {
        int at = email.IndexOf('@');
        string basePart = at > 0 ? email.Substring(0, at) : email;
        var sb = new StringBuilder();
        foreach (char c in basePart)
        {
            if (sb.Length >= 12) break;
            if (char.IsLetterOrDigit(c)) sb.Append(c);
        }
        if (sb.Length == 0) sb.Append("user");
        // 32-bit FNV-1a over the whole email; masking with 0xFFFFF keeps 20 bits, which always fit
        // in five zero-padded hex digits.
        uint h = 2166136261; foreach (char c in email) { h ^= c; h *= 16777619; }
        return sb.ToString() + "_" + (h & 0xFFFFF).ToString("x5");
    }
    /// <summary>
    /// Sends JSON to the gateway and returns the response parsed as an object.
    /// </summary>
    public static Dictionary<string, object> Api(string path, string method, object body, string jwt, string uid)
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        var req = (HttpWebRequest)WebRequest.Create(GatewayBase + path);
        req.Method = method; req.ContentType = "application/json"; req.Timeout = 30000;
        // With a token, both the Bearer header and New-Api-User are sent, the latter empty when
        // uid is null.
        if (!string.IsNullOrEmpty(jwt)) { req.Headers["Authorization"] = "Bearer " + jwt; req.Headers["New-Api-User"] = uid ?? ""; }
        if (body != null)
        {
            byte[] data = Encoding.UTF8.GetBytes(Json.Serialize(body));
            req.ContentLength = data.Length;
            using (var rs = req.GetRequestStream()) { rs.Write(data, 0, data.Length); }
        }
        string txt = "";
        try { using (var resp = (HttpWebResponse)req.GetResponse()) using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) { txt = sr.ReadToEnd(); } }
        catch (WebException we)
        {
            var hr = we.Response as HttpWebResponse;
            int status = (int)(hr == null ? 0 : hr.StatusCode);
            if (status == 429) throw new Exception("操作过于频繁，请等一分钟再试。");
            // An HTTP error with a body falls through and is parsed like a success, so a JSON
            // error reply reaches the caller, whose success check reads its message.
            if (hr != null) using (var sr = new StreamReader(hr.GetResponseStream(), Encoding.UTF8)) { txt = sr.ReadToEnd(); }
            if (string.IsNullOrEmpty(txt)) throw new Exception(status == 0 ? "网络连接失败，请检查网络后重试。" : "服务器返回错误（HTTP " + status + "）。");
        }
        var o = Json.DeserializeObject(txt) as Dictionary<string, object>;
        if (o == null) throw new Exception("服务器返回格式异常。");
        return o;
    }
    /// <summary>
    /// Returns the JWT payload's sub claim as a string, or null when there is no payload section or
    /// no sub.
    /// </summary>
    public static string UidFromJwt(string jwt)
    {
        var parts = jwt.Split('.'); if (parts.Length < 2) return null;
        // The payload is base64url, so - and _ map back to + and /, and = padding is restored,
        // e.g. a 10-character segment gains two.
        string s = parts[1].Replace('-', '+').Replace('_', '/');
        while (s.Length % 4 != 0) s += "=";
        var buf = Convert.FromBase64String(s);
        var o = Json.DeserializeObject(Encoding.UTF8.GetString(buf)) as Dictionary<string, object>;
        if (o == null || !o.ContainsKey("sub")) return null;
        return Convert.ToString(o["sub"]);
    }

    // ---- /relay/* 端点 ----

    static bool Ok(Dictionary<string, object> r) { return r.ContainsKey("success") && Convert.ToBoolean(r["success"]); }
    /// <summary>
    /// Uses the server's message when it is present and non-empty, otherwise the given fallback
    /// text.
    /// </summary>
    static string Msg(Dictionary<string, object> r, string fallback) { return r != null && r.ContainsKey("message") && Convert.ToString(r["message"]).Length > 0 ? Convert.ToString(r["message"]) : fallback; }
    public static void SendCode(string email)
    {
        var o = Api("/relay/send-code", "POST", new Dictionary<string, object> { { "email", email } }, null, null);
        if (!Ok(o)) throw new Exception(Msg(o, "验证码发送失败"));
    }
    // 注册成功即返回 app_token
    public static LoginResult RegisterApp(string email, string password, string code)
    {
        // A null code is sent as an empty string.
        var b = new Dictionary<string, object> { { "email", email }, { "password", password }, { "code", code ?? "" } };
        var o = Api("/relay/register", "POST", b, null, null);
        if (!Ok(o)) throw new Exception(Msg(o, "注册失败"));
        string key = o.ContainsKey("app_token") ? Convert.ToString(o["app_token"]) : null; if (string.IsNullOrEmpty(key)) throw new Exception("注册返回的账号令牌无效");
        // Prefers points_left and falls back to points_total; when neither is present QuotaText
        // stays null.
        object pl = o.ContainsKey("points_left") ? o["points_left"] : (o.ContainsKey("points_total") ? o["points_total"] : null);
        return new LoginResult { Key = key, QuotaText = pl == null ? null : "剩余 " + Convert.ToString(pl) + " 积分" };
    }
    // 账密登录：走 /relay/login 一步到位返回 app_token
    public static LoginResult LoginAndGetKey(string email, string password)
    {
        // Login needs no token; any reply without success true throws the server message or the
        // fallback text.
        var o = Api("/relay/login", "POST", new Dictionary<string, object> { { "email", email }, { "password", password } }, null, null);
        if (!Ok(o)) throw new Exception(Msg(o, "邮箱或密码不正确"));
        string key = o.ContainsKey("app_token") ? Convert.ToString(o["app_token"]) : null; if (string.IsNullOrEmpty(key)) throw new Exception("登录返回的账号令牌无效");
        string q = null;
        object pl = o.ContainsKey("points_left") ? o["points_left"] : (o.ContainsKey("points_total") ? o["points_total"] : null);
        if (pl != null) q = "剩余 " + Convert.ToString(pl) + " 积分";
        return new LoginResult { Key = key, QuotaText = q };
    }
    // 托盘驻留：以 --tray 参数启动
    public static void StartTray()
    {
        try
        {
            // Does nothing when the helper has not been installed; a failure to start is logged,
            // not thrown.
            string exe = Path.Combine(Home, "ClaudeRelaySetup.exe"); if (!File.Exists(exe)) return;
            Process.Start(new ProcessStartInfo(exe, "--tray") { UseShellExecute = false, CreateNoWindow = true });
        }
        catch (Exception e) { Log("tray start failed: " + e.Message); }
    }
    /// <summary>
    /// Adds a Startup-folder shortcut that runs the helper with --tray at logon; like StartTray, it
    /// skips quietly when the helper is absent.
    /// </summary>
    public static void InstallStartup()
    {
        try
        {
            string exe = Path.Combine(Home, "ClaudeRelaySetup.exe"); if (!File.Exists(exe)) return;
            string startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            RunPS("$w=New-Object -ComObject WScript.Shell; $s=$w.CreateShortcut(" + Q(Path.Combine(startup, "Claude 中转站积分.lnk")) + "); $s.TargetPath=" + Q(exe) + "; $s.Arguments='--tray'; $s.Save()");
        }
        catch (Exception e) { Log("startup install failed: " + e.Message); }
    }
    // 安装器登录页：用 app_token 调 /relay/me 取剩余积分
    public static string FetchPoints(string token)
    {
        // Every failure, network or format, yields null, so the login page just omits the points
        // text.
        try
        {
            var o = Api("/relay/me", "GET", null, token, null);
            if (o == null || !o.ContainsKey("success") || !Convert.ToBoolean(o["success"])) return null;
            object pl = o.ContainsKey("points_left") ? o["points_left"] : null;
            return pl == null ? null : "剩余 " + Convert.ToString(pl) + " 积分";
        }
        catch { return null; }
    }
    // 注册后直接施加（已持有令牌）
    public static string ApplyWithToken(string token)
    {
        InstallClaude();
        string helper = InstallHelper();
        SaveKey(token);
        Apply(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Claude-3p"), helper);
        InstallStartup();
        Log("apply done");
        return null;
    }
    // 账密登录 → /relay/login 直接拿令牌
    public static string ApplyAll(string email, string password)
    {
        Log("apply start");
        InstallClaude();
        LoginResult r = LoginAndGetKey(email, password);
        Log("key acquired");
        string helper = InstallHelper();
        SaveKey(r.Key);
        Apply(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Claude-3p"), helper);
        InstallStartup();
        Log("apply done");
        // Returns the points text from login, which may be null.
        return r.QuotaText;
    }
    public static void ApplyExisting()
    {
        string key = ReadKey(); if (string.IsNullOrEmpty(key)) { throw new Exception("本机还没有配置过凭证，请先登录。"); }
        string helper = InstallHelper();
        Apply(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Claude-3p"), helper);
    }
    /// <summary>
    /// Token returned by login or registration, plus the optional points text shown to the user.
    /// </summary>
    public class LoginResult { public string Key; public string QuotaText; }
}
