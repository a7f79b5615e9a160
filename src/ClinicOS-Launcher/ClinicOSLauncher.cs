/*
 * Reads key=value settings from an ini file beside the executable, polls a health URL until the
 * server answers, and then opens the configured URL through the shell. If the URL still contains
 * the placeholder host, it shows a notice, tries to open the ini in Notepad and exits with 3. When
 * START_SERVER is "1" (the default) and the first short check fails, it runs a scheduled task and
 * checks again, then runs a local server script and waits up to TIMEOUT_SECONDS. Exit codes are 0
 * for opened, 1 for an unexpected error, 2 when the user declines and 4 when the server is
 * unreachable with START_SERVER off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace ClinicOSLauncher {
    internal static class Program {
        [STAThread]
        private static int Main(string[] args) {
            try {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string iniPath = Path.Combine(baseDir, "ClinicOS-Launcher.ini");
                Dictionary<string, string> cfg = LoadIni(iniPath);
                string url = Get(cfg, "URL", "http://127.0.0.1:8000");
                string health = Get(cfg, "HEALTH_URL", url.TrimEnd('/') + "/health");
                string task = Get(cfg, "TASK_NAME", "ClinicOS Server");
                if (url.IndexOf("SERVIDOR-CLINICOS", StringComparison.OrdinalIgnoreCase) >= 0) {
                    MessageBox.Show("Esta estacao ainda nao foi configurada.\n\nAbra ClinicOS-Launcher.ini e troque SERVIDOR-CLINICOS pelo IP ou nome real do computador servidor.\n\nExemplo: http://192.168.0.10:8000", "ClinicOS - Configuracao da Estacao", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    try {
                        ProcessStartInfo editor = new ProcessStartInfo("notepad.exe", "\"" + iniPath + "\"");
                        editor.UseShellExecute = true;
                        Process.Start(editor);
                    } catch { }
                    return 3;
                }
                // Only the exact text "1" enables starting the server, so "true" or "yes" count as
                // off, while an empty value falls back to "1" through Get.
                bool startServer = Get(cfg, "START_SERVER", "1") == "1";
                // A non-numeric TIMEOUT_SECONDS falls back to 20, and zero or negative values
                // become 1 second inside WaitForHealth.
                int timeout = ParseInt(Get(cfg, "TIMEOUT_SECONDS", "20"), 20);

                // Checks escalate from a 2 s probe, to the scheduled task plus a 4 s wait, to the
                // local script plus the full timeout. Without START_SERVER, only the full-timeout
                // wait follows. With defaults the worst case is about 2+4+20 = 26 s plus request
                // time.
                bool healthy = WaitForHealth(health, 2);
                if (!healthy && startServer) {
                    TryRunScheduledTask(task);
                    healthy = WaitForHealth(health, 4);
                    if (!healthy) {
                        TryStartLocalServer(baseDir);
                        healthy = WaitForHealth(health, timeout);
                    }
                } else if (!healthy) {
                    healthy = WaitForHealth(health, timeout);
                }

                if (!healthy) {
                    if (startServer) {
                        // Reached only after the launcher tried to start the server, so the user
                        // may still open the page, and any answer other than Yes exits with 2.
                        DialogResult answer = MessageBox.Show("O servidor ClinicOS ainda nao respondeu. Deseja abrir mesmo assim?\n\n" + url, "ClinicOS", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                        if (answer != DialogResult.Yes) return 2;
                    } else {
                        MessageBox.Show("Nao foi possivel localizar o servidor ClinicOS.\n\nEndereco configurado:\n" + url + "\n\nConfira se o computador servidor esta ligado, se o ClinicOS Server esta iniciado e se o IP/nome no arquivo ClinicOS-Launcher.ini esta correto.", "ClinicOS - Servidor indisponivel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return 4;
                    }
                }

                ProcessStartInfo psi = new ProcessStartInfo(url);
                psi.UseShellExecute = true;
                Process.Start(psi);
                return 0;
            } catch (Exception ex) {
                MessageBox.Show("Nao foi possivel abrir o ClinicOS.\n\n" + ex.Message, "ClinicOS", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        private static void TryRunScheduledTask(string task) {
            try {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "schtasks.exe";
                // Quotes are stripped from the task name so it cannot end the /TN argument early,
                // and a null name becomes empty. The process is not awaited, so the caller polls
                // health afterwards.
                psi.Arguments = "/Run /TN \"" + (task ?? String.Empty).Replace("\"", String.Empty) + "\"";
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                Process.Start(psi);
            } catch { }
        }

        private static void TryStartLocalServer(string baseDir) {
            try {
                string serverCmd = Path.Combine(baseDir, "ClinicOS-Server.cmd");
                // Returns silently when the script is absent, leaving the caller's wait to run
                // out.
                if (!File.Exists(serverCmd)) return;
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "cmd.exe";
                // With /s, cmd strips only the outer pair of quotes, keeping the inner quotes
                // around a path that may contain spaces, and /d skips AutoRun commands.
                psi.Arguments = "/d /s /c \"\"" + serverCmd + "\"\"";
                psi.WorkingDirectory = baseDir;
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                Process.Start(psi);
            } catch { }
        }

        private static bool WaitForHealth(string health, int timeoutSeconds) {
            // Each attempt can block up to 1.5 s, so the loop may overrun the deadline by about
            // that much. Any failure, including an exception from GetResponse, waits 500 ms before
            // retrying.
            DateTime end = DateTime.UtcNow.AddSeconds(Math.Max(1, timeoutSeconds));
            while (DateTime.UtcNow < end) {
                try {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(health);
                    req.Timeout = 1500;
                    req.ReadWriteTimeout = 1500;
                    req.UserAgent = "ClinicOS-Launcher/11.24.6";
                    using (HttpWebResponse res = (HttpWebResponse)req.GetResponse()) {
                        if ((int)res.StatusCode >= 200 && (int)res.StatusCode < 400) return true;
                    }
                } catch { }
                Thread.Sleep(500);
            }
            return false;
        }

        private static Dictionary<string, string> LoadIni(string path) {
            // Keys match case-insensitively, and a missing file yields an empty map so every
            // setting takes its default.
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(path)) return d;
            foreach (string raw in File.ReadAllLines(path)) {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";")) continue;
                int pos = line.IndexOf('=');
                // Lines with no "=", or starting with it, are skipped, which also drops
                // "[section]" headers. Only the first "=" splits, so values may contain "=", and a
                // later duplicate key overwrites an earlier one.
                if (pos <= 0) continue;
                d[line.Substring(0, pos).Trim()] = line.Substring(pos + 1).Trim();
            }
            return d;
        }

        private static string Get(Dictionary<string, string> d, string k, string def) {
            string value;
            // Blank or whitespace-only values count as missing and return the default.
            return d.TryGetValue(k, out value) && !String.IsNullOrWhiteSpace(value) ? value : def;
        }

        private static int ParseInt(string s, int def) {
            int v;
            return Int32.TryParse(s, out v) ? v : def;
        }
    }
}
