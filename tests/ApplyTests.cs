/*
 * Drives the full configuration path through Config.ApplyAll, Config.ApplyWithToken or the exe's
 * --auto switch, using the stubs on PATH, and checks what each one leaves behind. AssertConfigured
 * is the shared check. The installed helper exe must print the key, and the Claude-3p profile must
 * point at the gateway and the helper. The shortcut must start the helper with --tray, and
 * launching must go through the package's AppsFolder entry.
 */
using System.IO;
using Xunit;

// Configuring the machine, as the window's buttons and --auto do it, with the Windows stand-ins on PATH.
public class ApplyTests {
    static void AssertConfigured(Relay relay, string key) {
        string helper = Path.Combine(Config.Home, "ClaudeRelaySetup.exe");
        int exit;
        // The later Run calls in this test start the copy installed into Home, not the built exe.
        relay.Program = helper;
        Assert.Equal(key, relay.Run(out exit, "--credential"));
        // The key must come back through the helper, and no plain credential.txt may be left in
        // Home.
        Assert.False(File.Exists(Path.Combine(Config.Home, "credential.txt")));
        var profile = Config.Read(Path.Combine(relay.Dir, "data", "Claude-3p", "configLibrary", Config.Id + ".json"));
        Assert.Equal(Config.GatewayBase, profile["inferenceGatewayBaseUrl"]);
        Assert.Equal(helper, profile["inferenceCredentialHelper"]);
        Assert.Equal("TargetPath=" + helper + "\nArguments=--tray\n", File.ReadAllText(Path.Combine(relay.Dir, "Claude 中转站积分.lnk")));
        Config.Launch();
        string launches = Path.Combine(relay.Dir, "windows", "launches.log");
        // The launch is recorded by a stub, so the test polls until the log appears.
        Relay.Until(() => File.Exists(launches));
        Assert.Equal("shell:AppsFolder\\" + Config.Package() + "!Claude", File.ReadAllText(launches).Trim());
    }

    [Fact]
    public void LogInAndConfigure() {
        using (var relay = new Relay(true)) {
            string key = relay.Account("user@example.com", "password1").Key;
            Assert.Equal("剩余 500 积分", Config.ApplyAll("user@example.com", "password1"));
            Assert.StartsWith("Claude_", Config.Package());
            AssertConfigured(relay, key);
        }
    }

    [Fact]
    public void RegisterAndConfigure() {
        using (var relay = new Relay(true)) {
            var reg = relay.Account("new@example.com", "password1");
            Config.ApplyWithToken(reg.Key);
            AssertConfigured(relay, reg.Key);
        }
    }

    [Fact]
    public void AutoReappliesTheStoredKey() {
        using (var relay = new Relay()) {
            int exit;
            // This test needs no gateway. With no key saved, --auto stops with exit code 3; once a
            // key is stored, it applies that key without logging in.
            Assert.Equal("本机还没有配置过凭证，请先登录。", relay.Run(out exit, "--auto").Trim());
            Assert.Equal(3, exit);
            Config.SaveKey("sk-stored-key");
            Assert.Equal("configured", relay.Run(out exit, "--auto").Trim());
            Assert.Equal(0, exit);
            Assert.True(File.Exists(Path.Combine(relay.Dir, "data", "Claude-3p", "configLibrary", Config.Id + ".json")));
        }
    }
}
