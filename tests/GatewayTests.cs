/*
 * Runs the exe's gateway-facing switches and Config's gateway calls against the gateway.py stub,
 * which Relay(true) starts on a free port. Codes that the stub "mails" are read back from its
 * standard output through Relay.MailedCode. Registration tests therefore send a code first and
 * then register with it.
 */
using System;
using System.IO;
using Xunit;

// The jobs that talk to the relay gateway, against its stand-in.
public class GatewayTests {
    [Fact]
    public void SendCodeMailsACode() {
        using (var relay = new Relay(true)) {
            int exit;
            Assert.Equal("sent", relay.Run(out exit, "--send-code", "new@example.com").Trim());
            Assert.Equal(0, exit);
            // The stub issues six-digit codes.
            Assert.Matches("^\\d{6}$", relay.MailedCode("new@example.com"));
        }
    }

    [Fact]
    public void RegisterWithTheMailedCode() {
        using (var relay = new Relay(true)) {
            int exit;
            relay.Run(out exit, "--send-code", "new@example.com");
            string output = relay.Run(out exit, "--register", "new@example.com", "password1", relay.MailedCode("new@example.com"));
            Assert.Equal(0, exit);
            Assert.Matches("^registered sk-\\w+\\s*$", output);
        }
    }

    [Fact]
    public void ProbeLogsIn() {
        using (var relay = new Relay(true)) {
            string key = relay.Account("user@example.com", "password1").Key;
            int exit;
            string output = relay.Run(out exit, "--probe", "user@example.com", "password1");
            Assert.Equal(0, exit);
            // The output has one line per field. Carriage returns are stripped so the comparison
            // holds whatever line endings the exe writes.
            Assert.Equal("key=" + key + "\nquota=剩余 500 积分", output.Trim().Replace("\r", ""));
        }
    }

    [Fact]
    public void PointsAreWrittenToTheTempFile() {
        using (var relay = new Relay(true)) {
            Config.SaveKey(relay.Account("user@example.com", "password1").Key);
            int exit;
            relay.Run(out exit, "--points");
            Assert.Equal(0, exit);
            // With a saved key, --points writes the quota text to claude-relay-points.txt under
            // the TMPDIR that Relay set.
            Assert.Equal("剩余 500 积分", File.ReadAllText(relay.TempFile("claude-relay-points.txt")));
        }
    }

    [Fact]
    public void TrayShowsThePoints() {
        using (var relay = new Relay(true)) {
            Config.SaveKey(relay.Account("user@example.com", "password1").Key);
            using (var tray = relay.Start("--tray")) {
                // --tray keeps running, so the test polls its log for the quota text and kills the
                // process in finally, even when the wait fails.
                try { Relay.Until(() => File.Exists(relay.TempFile("claude-relay-tray.log")) && File.ReadAllText(relay.TempFile("claude-relay-tray.log")).Contains("剩余 500 积分")); }
                finally { tray.Kill(); }
            }
        }
    }

    [Fact]
    public void RefusalsReachTheCaller() {
        using (var relay = new Relay(true)) {
            // An unknown email makes LoginAndGetKey throw with the refusal text as its message,
            // while an unknown key makes FetchPoints return null.
            Assert.Equal("该邮箱尚未注册", Assert.Throws<Exception>(() => Config.LoginAndGetKey("nobody@example.com", "password1")).Message);
            Assert.Null(Config.FetchPoints("sk-unknown"));
        }
    }
}
