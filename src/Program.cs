/*
 * Runs an update script and then starts a game client. It first checks that both files sit beside
 * the executable. The script runs through PowerShell with no console, while a small status window
 * stays responsive. The client starts only if the script exits with code zero. A missing file, a
 * script failure or an exception instead shows a message box and sets a nonzero process exit code.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace DivinityLauncher
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var updater = Path.Combine(baseDir, "DivinityUpdater.ps1");
            var client = Path.Combine(baseDir, "otclient_dx.exe");

            // Both paths are resolved against the executable's own folder rather than the current
            // directory, so a missing file ends with exit code 1 before any process starts.
            if (!File.Exists(updater) || !File.Exists(client))
            {
                MessageBox.Show("A instalação do Divinity está incompleta. Execute o instalador novamente.", "Divinity - erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.ExitCode = 1;
                return;
            }

            try
            {
                // The PowerShell in the system folder is preferred; if it is absent, the bare file
                // name is left for the normal executable search path to resolve.
                var powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
                if (!File.Exists(powershell))
                {
                    powershell = "powershell.exe";
                }

                // UseShellExecute must be false for CreateNoWindow to take effect, which keeps the
                // script's console hidden.
                var startInfo = new ProcessStartInfo
                {
                    FileName = powershell,
                    Arguments = "-NoProfile -ExecutionPolicy Bypass -File " + Quote(updater) + " -NoLaunch",
                    WorkingDirectory = baseDir,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                using (var status = CreateStatusForm())
                {
                    status.Show();
                    // Pumping messages once here lets the status form paint before the script
                    // process starts.
                    Application.DoEvents();
                    using (var process = Process.Start(startInfo))
                    {
                        // Polling every 100 ms instead of one blocking WaitForExit keeps the
                        // message loop running, so the status window keeps repainting while the
                        // script works.
                        while (!process.WaitForExit(100))
                        {
                            Application.DoEvents();
                        }

                        status.Close();
                        // A nonzero script exit code becomes this program's exit code, and the
                        // client is not started.
                        if (process.ExitCode != 0)
                        {
                            MessageBox.Show("Não foi possível concluir a atualização. Tente abrir o cliente novamente.", "Divinity - atualização", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            Environment.ExitCode = process.ExitCode;
                            return;
                        }
                    }
                }

                // The client is started through the shell and is not awaited, so this program
                // exits right after launching it.
                var clientInfo = new ProcessStartInfo
                {
                    FileName = client,
                    WorkingDirectory = baseDir,
                    UseShellExecute = true
                };
                Process.Start(clientInfo);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Divinity - erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.ExitCode = 1;
            }
        }

        /// <summary>
        /// Wraps the value in double quotes and backslash-escapes any inner quotes, so a path with
        /// spaces such as C:\Games\a b stays one argument: "C:\Games\a b".
        /// </summary>
        private static string Quote(string value)
        {
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Builds a fixed-size, always-on-top window with no title-bar buttons; the caller owns it
        /// and disposes it through its using block.
        /// </summary>
        private static Form CreateStatusForm()
        {
            var form = new Form
            {
                Text = "Divinity - Assenssion",
                Width = 360,
                Height = 115,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterScreen,
                ControlBox = false,
                MinimizeBox = false,
                MaximizeBox = false,
                TopMost = true
            };

            var label = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "Verificando atualizações...\r\nAguarde, o jogo abrirá automaticamente."
            };
            form.Controls.Add(label);
            return form;
        }
    }
}
