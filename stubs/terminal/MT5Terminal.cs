// Stand-in for the broker runtime's MT5Terminal.exe, run by Mono from the runtime folder. It opens
// one window and records it as the win32 stand-in (stubs/win32/win32.c) keeps windows: the folder
// $TMPDIR/win32-stub/<process id> with its pid, its class name, its props and the messages posted
// to it. It shows what the launcher handed it and writes the same to logs/terminal.log in its
// data path.
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

static class MT5Terminal {
    static readonly string Record = Path.Combine(Path.GetTempPath(), "win32-stub", Process.GetCurrentProcess().Id.ToString());
    static string log;

    static void SetProp(string name, string value) { File.WriteAllText(Path.Combine(Record, "prop." + name), value); }

    static void Log(string line) { File.AppendAllText(log, DateTime.UtcNow.ToString("o") + " " + line + "\n"); }

    [STAThread]
    static void Main() {
        string data = Environment.GetEnvironmentVariable("MT5_TERMINAL_DATA_PATH") ?? Environment.CurrentDirectory;
        log = Path.Combine(data, "logs", "terminal.log");
        Directory.CreateDirectory(Path.GetDirectoryName(log));
        string[] handed = new[] { "OBRIREL_BROKER_NAME", "MT5_TERMINAL_DATA_PATH", "MT5_TERMINAL_DEVICE", "MT5_BROKER_GATEWAY", "MT5_BROKER_SERVICE_URL", "MT5_GRPC_TARGET", "MT5_HOST", "MT5_PORT", "MT5_LOGIN" }
            .Select(name => name + "=" + Environment.GetEnvironmentVariable(name)).ToArray();
        foreach (string line in handed) Log(line);

        var form = new Form { Text = Environment.GetEnvironmentVariable("OBRIREL_BROKER_NAME") + " MT5 Terminal", ClientSize = new Size(560, 300) };
        form.Controls.Add(new Label { Dock = DockStyle.Fill, Text = string.Join("\n", handed), Font = new Font(FontFamily.GenericMonospace, 9) });
        var restart = new Button { Dock = DockStyle.Bottom, Text = "Restart (as the terminal's own menu asks)" };
        restart.Click += delegate { SetProp("ObriRel.RestartRequested", "1"); };
        form.Controls.Add(restart);
        IntPtr handle = form.Handle;
        Directory.CreateDirectory(Record);
        File.WriteAllText(Path.Combine(Record, "pid"), Process.GetCurrentProcess().Id.ToString());
        File.WriteAllText(Path.Combine(Record, "class"), "MetaQuotes::MetaTrader::5.00");
        form.FormClosed += delegate { Log("closed"); Directory.Delete(Record, true); Application.ExitThread(); };

        var timer = new Timer { Interval = 100 };
        timer.Tick += delegate {
            foreach (string message in Directory.GetFiles(Record, "msg.*").OrderBy(name => name, StringComparer.Ordinal)) {
                string[] words = File.ReadAllText(message).Split(' ');
                File.Delete(message);
                if (words[0] == "show") {
                    int command = int.Parse(words[1]);
                    if (command == 0) { form.Hide(); continue; }
                    form.Show();
                    form.WindowState = command == 2 || command == 6 || command == 7 ? FormWindowState.Minimized : command == 3 ? FormWindowState.Maximized : FormWindowState.Normal;
                    Log("shown " + command);
                }
                else if (words[0] == "foreground") form.Activate();
                else if (words[0] == "post" && words[1] == "16") form.Close();
            }
        };
        timer.Start();
        SetProp("ObriRel.StartupGraphicsReady", "1");
        if (Environment.GetEnvironmentVariable("OBRIREL_DEFER_SHOW") != "1") { form.Show(); Log("shown"); }
        Application.Run();
    }
}
