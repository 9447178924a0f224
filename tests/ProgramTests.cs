/*
 * Runs the launcher's Main in the test output folder by reflection and captures the message boxes
 * it shows. Each test changes one input before the run: it moves the updater script aside, sets an
 * environment variable, or narrows PATH. It then checks the captured boxes, the exit code, and
 * whether the client log file was written. It restores the changed input in a finally block, so a
 * failed assertion does not carry it into later tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace DivinityLauncher.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// BaseDirectory normally ends with a separator, which is why the expected log text trims a
        /// trailing '/'.
        /// </summary>
        private static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string Log = Path.Combine(Dir, "otclient_dx.log");

        // Runs the launcher's Main in the test's output folder; a timer ticking inside each message
        // box's modal loop records the box as "caption: text" and closes it.
        private static List<string> Run(out int exitCode)
        {
            // The log is deleted first, so File.Exists checks see only what this run wrote.
            File.Delete(Log);
            var boxes = new List<string>();
            var timer = new Timer { Interval = 50 };
            timer.Tick += (sender, e) =>
            {
                // ToList takes a snapshot, because closing a form changes Application.OpenForms
                // while the loop is enumerating it.
                foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                {
                    var text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    // Forms without a private msgbox_text field are skipped and stay open.
                    if (text == null) continue;
                    boxes.Add(form.Text + ": " + text.GetValue(form));
                    form.Close();
                }
            };
            timer.Start();
            try
            {
                Type.GetType("DivinityLauncher.Program, DivinityLauncher")
                    .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                // The exit code is read before the finally block resets it.
                exitCode = Environment.ExitCode;
                return boxes;
            }
            finally
            {
                timer.Dispose();
                // ExitCode is reset to 0, so the next test does not inherit this run's value.
                Environment.ExitCode = 0;
            }
        }

        [Fact]
        public void IncompleteInstallIsRefused()
        {
            var updater = Path.Combine(Dir, "DivinityUpdater.ps1");
            // Moving the updater script aside makes the install look incomplete; the finally block
            // moves it back.
            File.Move(updater, updater + ".aside");
            try
            {
                Assert.Equal(new[] { "Divinity - erro: A instalação do Divinity está incompleta. Execute o instalador novamente." }, Run(out var exitCode));
                Assert.Equal(1, exitCode);
                Assert.False(File.Exists(Log));
            }
            finally
            {
                File.Move(updater + ".aside", updater);
            }
        }

        [Fact]
        public void SuccessfulUpdateStartsClient()
        {
            Assert.Empty(Run(out var exitCode));
            Assert.Equal(0, exitCode);
            // For example, a Dir of "/app/bin/" gives the expected line "otclient_dx started in
            // /app/bin".
            Assert.Equal("otclient_dx started in " + Dir.TrimEnd('/'), File.ReadAllText(Log).Trim());
        }

        [Fact]
        public void FailedUpdatePassesExitCodeThrough()
        {
            // The test expects Main's exit code to equal this value.
            Environment.SetEnvironmentVariable("DIVINITY_UPDATE_EXIT", "3");
            try
            {
                Assert.Equal(new[] { "Divinity - atualização: Não foi possível concluir a atualização. Tente abrir o cliente novamente." }, Run(out var exitCode));
                Assert.Equal(3, exitCode);
                Assert.False(File.Exists(Log));
            }
            finally
            {
                Environment.SetEnvironmentVariable("DIVINITY_UPDATE_EXIT", null);
            }
        }

        [Fact]
        public void LaunchErrorIsReported()
        {
            var path = Environment.GetEnvironmentVariable("PATH");
            // With PATH narrowed, the test expects starting powershell.exe to fail and be reported
            // in a single error box.
            Environment.SetEnvironmentVariable("PATH", "/usr/bin:/bin");
            try
            {
                var box = Assert.Single(Run(out var exitCode));
                Assert.StartsWith("Divinity - erro: ", box);
                Assert.Contains("powershell.exe", box);
                Assert.Equal(1, exitCode);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
