/*
 * Runs the built exe with its test and helper switches through Relay.Run, then checks exit codes,
 * printed output and the files each switch writes. The last test instead creates SetupWindow in
 * this process and drives its private controls through reflection. It checks that input errors
 * show in the status label before anything is sent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

// The exe's own switches, run as its users run it.
public class ProgramTests {
    [Fact]
    public void TestConfigWritesProfileKeepsEntriesAndRefusesMalformed() {
        using (var relay = new Relay()) {
            string dir = Path.Combine(relay.Dir, "claude"), meta = Path.Combine(dir, "configLibrary", "_meta.json");
            Directory.CreateDirectory(Path.GetDirectoryName(meta));
            // A pre-existing library with a foreign entry and a hybridPointer key shows what
            // --test-config keeps and what it drops.
            File.WriteAllText(meta, "{\"entries\":[{\"id\":\"mine\",\"name\":\"Mine\"}],\"hybridPointer\":1}");
            int exit;
            relay.Run(out exit, "--test-config", dir);
            Assert.Equal(0, exit);
            var profile = Config.Read(Path.Combine(dir, "configLibrary", Config.Id + ".json"));
            // --test-config writes a fixed helper path, not the location of the running exe.
            Assert.Equal(@"C:\Test\ClaudeRelaySetup.exe", profile["inferenceCredentialHelper"]);
            var m = Config.Read(meta);
            // The existing entry stays first, and the new profile's id is appended after it.
            Assert.Equal(new[] { "mine", Config.Id }, ((object[])m["entries"]).Select(e => ((Dictionary<string, object>)e)["id"]));
            Assert.Equal(Config.Id, m["appliedId"]);
            Assert.False(m.ContainsKey("hybridPointer"));
            Assert.Equal("3p", Config.Read(Path.Combine(dir, "claude_desktop_config.json"))["deploymentMode"]);
            Assert.Equal("zh-CN", Config.Read(Path.Combine(dir, "config.json"))["locale"]);
            // The original _meta.json, hybridPointer included, is kept in exactly one
            // relay-setup-backup-* folder.
            Assert.Contains("hybridPointer", File.ReadAllText(Directory.GetFiles(Directory.GetDirectories(dir, "relay-setup-backup-*").Single(), "_meta.json").Single()));

            string bad = Path.Combine(relay.Dir, "bad"), cfg = Path.Combine(bad, "config.json");
            Directory.CreateDirectory(bad);
            // A JSON array where an object is expected makes the run exit with 1. config.json is
            // left as it was, and no profile is written.
            File.WriteAllText(cfg, "[1,2]");
            relay.Run(out exit, "--test-config", bad);
            Assert.Equal(1, exit);
            Assert.Equal("[1,2]", File.ReadAllText(cfg));
            Assert.False(File.Exists(Path.Combine(bad, "configLibrary", Config.Id + ".json")));
        }
    }

    [Fact]
    public void TestCryptoRoundTrips() {
        using (var relay = new Relay()) {
            int exit;
            relay.Run(out exit, "--test-crypto", Path.Combine(relay.Dir, "crypto"));
            Assert.Equal(0, exit);
            Assert.True(File.Exists(Path.Combine(relay.Dir, "crypto", "credential.dat")));
        }
    }

    [Fact]
    public void CredentialPrintsExactlyTheStoredKey() {
        using (var relay = new Relay()) {
            Config.SaveKey("sk-stored-key");
            int exit;
            // There is no Trim here, so the output, stderr included, must be exactly the key with
            // no newline or other text.
            Assert.Equal("sk-stored-key", relay.Run(out exit, "--credential"));
            Assert.Equal(0, exit);
        }
    }

    [Fact]
    public void TestUiSavesAPictureOfTheWindow() {
        using (var relay = new Relay()) {
            string png = Path.Combine(relay.Dir, "window.png");
            int exit;
            relay.Run(out exit, "--test-ui", png);
            Assert.Equal(0, exit);
            byte[] b = File.ReadAllBytes(png);
            // A PNG file starts with byte 0x89 followed by the ASCII letters PNG.
            Assert.Equal("PNG", Encoding.ASCII.GetString(b, 1, 3));
            using (var form = new SetupWindow()) {
                // After the 8-byte signature, the 4-byte chunk length and the 4-byte IHDR type,
                // bytes 16 to 23 hold width and height as big-endian 32-bit integers. The picture
                // must therefore match a fresh window's size.
                Assert.Equal(form.Width, b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19]);
                Assert.Equal(form.Height, b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23]);
            }
        }
    }

    [Fact]
    public void WindowRefusesInputMistakesBeforeSendingAnything() {
        using (var relay = new Relay())
        using (var form = new SetupWindow()) {
            form.Show();
            // The controls are private fields, so they are read by name through reflection.
            Func<string, object> field = name => typeof(SetupWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            Func<string, string, string> save = (mail, password) => {
                ((TextBox)field("email")).Text = mail;
                ((TextBox)field("pass")).Text = password;
                ((Button)field("main")).PerformClick();
                return ((Label)field("status")).Text;
            };
            Assert.Equal("请输入有效邮箱。", save("", "password1"));
            Assert.Equal("密码至少 8 位。", save("a@b.co", "short"));
            string claude = Path.Combine(relay.Dir, "Claude");
            // Copying /bin/sleep under the name Claude and running it for 60 seconds gives a
            // running Claude process, so the window refuses with its running-Claude message.
            File.Copy("/bin/sleep", claude);
            using (var running = Process.Start(claude, "60")) {
                try { Assert.Equal("请先从菜单退出 Claude，再点击安装，避免覆盖运行中的配置。", save("a@b.co", "password1")); }
                finally { running.Kill(); }
            }
            ((CheckBox)field("register")).Checked = true;
            ((TextBox)field("email")).Text = "bad";
            ((Button)field("send")).PerformClick();
            Assert.Equal("请先填写有效邮箱。", ((Label)field("status")).Text);
            // The test takes the absence of claude-relay-setup.log as showing that no send was
            // attempted for the bad address.
            Assert.False(File.Exists(relay.TempFile("claude-relay-setup.log")));
        }
    }
}
