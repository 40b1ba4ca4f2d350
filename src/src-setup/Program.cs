/*
 * Main picks a command-line mode by its first argument, hands the work to Config, and turns
 * success or an exception into an exit code. If no mode matches, it falls through to the
 * interactive setup window. Modes that need extra arguments check args.Length first, so a mode
 * given too few arguments falls through to later checks and finally opens the window. Most
 * failures return 1, while --auto logs its error and returns 3.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Windows.Forms;

static class Program {
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread for the window and tray
    /// modes.
    /// </summary>
    [STAThread]
    static int Main(string[] args) {
        if (args.Length > 0 && args[0] == "--points") {
            try {
                // A null result is written as "none", so after a successful run the temp file
                // always exists. It is encoded as UTF-8 without a byte-order mark.
                string p = Config.FetchPoints(Config.ReadKey()) ?? "none";
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "claude-relay-points.txt"), p, new UTF8Encoding(false));
                return 0;
            } catch { return 1; }
        }
        if (args.Length > 0 && args[0] == "--tray") {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new TrayContext());
            return 0;
        }
        if (args.Length > 0 && args[0] == "--credential") {
            try {
                byte[] bytes = Encoding.UTF8.GetBytes(Config.ReadKey());
                // Raw bytes go straight to the standard output stream, so no newline is appended
                // and the console encoding is not applied.
                using (var stdout = Console.OpenStandardOutput()) stdout.Write(bytes, 0, bytes.Length);
                return 0;
            } catch { return 1; }
        }
        if (args.Length > 1 && args[0] == "--test-config") {
            try { Config.Apply(args[1], @"C:\Test\ClaudeRelaySetup.exe"); return 0; }
            catch { return 1; }
        }
        if (args.Length > 1 && args[0] == "--test-crypto") {
            try {
                // Home is redirected to the given directory before saving, so the save and read
                // round trip uses that directory. The exit code is 0 only if the value read back
                // equals the value saved.
                Config.Home = args[1];
                Config.SaveKey("synthetic-test-credential");
                return Config.ReadKey() == "synthetic-test-credential" ? 0 : 1;
            } catch { return 1; }
        }
        if (args.Length > 2 && args[0] == "--probe") {
            try {
                var r = Config.LoginAndGetKey(args[1], args[2]);
                Console.WriteLine("key=" + r.Key);
                Console.WriteLine("quota=" + (r.QuotaText ?? "-"));
                return 0;
            } catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
        }
        if (args.Length > 1 && args[0] == "--send-code") {
            try { Config.SendCode(args[1]); Console.WriteLine("sent"); return 0; }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
        }
        if (args.Length > 1 && args[0] == "--register") {
            try {
                // A missing password or code is passed as an empty string.
                var r = Config.RegisterApp(args[1], args.Length > 2 ? args[2] : "", args.Length > 3 ? args[3] : "");
                Console.WriteLine("registered " + r.Key); return 0;
            } catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
        }
        if (args.Length > 0 && args[0] == "--auto") {
            try {
                Config.ApplyExisting();
                Console.WriteLine("configured");
                return 0;
            } catch (Exception ex) {
                Config.Log("auto error: " + ex.Message);
                Console.Error.WriteLine(ex.Message);
                // The distinct exit code 3 separates an --auto failure from the other modes, which
                // return 1.
                return 3;
            }
        }
        // These calls must come before any window is created. SetCompatibleTextRenderingDefault
        // fails once a window exists.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (args.Length > 1 && args[0] == "--test-ui") {
            using (var form = new SetupWindow()) {
                // CreateControl forces the handles to exist, and DoEvents lets pending paint
                // messages run before the form is drawn into a PNG at the path in args[1].
                form.CreateControl();
                form.Show();
                Application.DoEvents();
                using (var bmp = new Bitmap(form.Width, form.Height)) {
                    form.DrawToBitmap(bmp, new Rectangle(0, 0, form.Width, form.Height));
                    bmp.Save(args[1], ImageFormat.Png);
                }
                form.Close();
            }
            return 0;
        }
        Application.Run(new SetupWindow());
        return 0;
    }
}
