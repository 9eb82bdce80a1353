/*
 * Runs the whole program in two ways: with its window on a thread from Gui.Start, and headless as
 * a separate mono process given a sequence file. Window tests find the main form by APP_NAME, read
 * controls by name, answer file dialogs and message boxes, and end with Gui.Close, which must
 * finish before the log file is read. The text shown in the window and the log are checked for the
 * same startup lines, the per-step update lines and the shutdown lines.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

using Xunit;

namespace RENDANOR.Tests
{
    public class ProgramTests : EngineTest
    {
        [Fact]
        public void WindowShowsTestStandAndClosesOnceShutdownFinished()
        {
            Thread program = Gui.Start();
            Form window = Gui.WaitForForm(APP_NAME);
            // The three lines printed at start: the init message, the configuration path, and the
            // version with the process bitness.
            string[] shown = { "TestStand initialized.", Path.Combine(this.temp, "data", "TestStand"), "2019 (stand-in) " + (Environment.Is64BitProcess ? "64-bit" : "32-bit") };

            Assert.Equal("Update VI calls", Gui.Text(window, "buttonUpdtViCalls"));
            Assert.Equal(string.Join(Environment.NewLine, shown) + Environment.NewLine, Gui.Text(window, "txtOutput"));

            Gui.Close(window, program);
            string[] log = Gui.LogLines();
            // The log can hold earlier lines, so only the last five are compared: the three
            // startup lines and the two shutdown lines.
            Assert.Equal(shown.Concat(new[] { "Shutting down ...", "... shutdown finished." }), log.Skip(log.Length - 5));
        }

        [Fact]
        public void UiThreadExceptionIsLoggedAndShown()
        {
            Thread program = Gui.Start();
            Form window = Gui.WaitForForm(APP_NAME);
            EventHandler fail = null;
            // The handler unsubscribes itself before throwing, so the exception is raised only
            // once; it is declared null first so the lambda can refer to itself.
            fail = (sender, e) =>
            {
                window.Resize -= fail;
                throw new InvalidOperationException("resize failed");
            };
            window.Invoke(new Action(() => window.Resize += fail));
            // BeginInvoke lets the resize run on the UI thread without blocking the test, which
            // must then close the message box shown for the exception.
            window.BeginInvoke(new Action(() => window.Width += 10));

            Gui.CloseMessageBox(window);
            Gui.Close(window, program);
            Assert.Contains("System.InvalidOperationException: resize failed", File.ReadAllText(Gui.LogPath));
        }

        [Fact]
        public void HeadlessRunUpdatesEveryLabViewStepSavesAndExits()
        {
            string lib = Path.Combine(this.temp, "lib");
            this.Write(this.EngineFile("Cfg/SearchDirectories.txt"), "user\t" + lib);
            this.Write(Path.Combine(lib, "measure.vi"), "voltage\ncurrent\n");
            Directory.CreateDirectory(Path.Combine(lib, "pack.llb"));
            // Steps cover every case: found VIs in Setup and Cleanup, a missing VI, a VI inside an
            // existing .llb folder, and a step on the "None Adapter".
            string sequenceFile = this.SequenceFile("test.seq",
                "<Setup>" + Step("Init", "measure.vi") + "</Setup><Main>" + Step("Missing", "missing.vi") + Step("Packed", "pack.llb\\gone.vi") + Step("Other", "measure.vi", "None Adapter") + "</Main>",
                "<Cleanup>" + Step("Last", "measure.vi") + "</Cleanup>");
            // A stale line is written first; the exact match after three startup lines below holds
            // only if the run starts the log afresh.
            File.WriteAllText(Gui.LogPath, "00:00:00: stale\n");

            Process process = Process.Start(new ProcessStartInfo("mono", $"\"{typeof(FrmMain).Assembly.Location}\" \"{sequenceFile}\"") { UseShellExecute = false });
            // Waits at most 60 seconds before failing the test.
            Assert.True(process.WaitForExit(60000), "the headless run did not end");

            Assert.Equal(0, process.ExitCode);
            // The "Other" step produces no line at all, and the .llb path gets its own error text
            // rather than the plain not-found message.
            Assert.Equal(new[]
            {
                $"Updating sequence file '{sequenceFile}' ...",
                $"Sequence file '{sequenceFile}' loaded.",
                "\tupdating step 'Init'",
                "\tskipping step 'Missing' (VI 'missing.vi' not found)",
                "\tskipping step 'Packed' (error VI 'pack.llb\\gone.vi' not found.)",
                "\tupdating step 'Last'",
                $"Sequence file '{sequenceFile}' closed.",
                "... done.",
                "Shutting down ...",
                "... shutdown finished."
            }, Gui.LogLines().Skip(3));
            Assert.Equal(new[] { "voltage", "current" }, Parameters(sequenceFile, "Init"));
            Assert.Equal(new[] { "voltage", "current" }, Parameters(sequenceFile, "Last"));
            // The step on the other adapter keeps its old parameter.
            Assert.Equal(new[] { "old" }, Parameters(sequenceFile, "Other"));
        }

        [Fact]
        public void ButtonUpdatesTheChosenFileShowsErrorsAndIgnoresCancel()
        {
            this.Write(this.EngineFile("Cfg/SearchDirectories.txt"), "user\t" + this.temp);
            this.Write(Path.Combine(this.temp, "measure.vi"), "voltage\n");
            string sequenceFile = this.SequenceFile("test.seq", "<Main>" + Step("Measure", "measure.vi") + "</Main>");
            Thread program = Gui.Start();
            Form window = Gui.WaitForForm(APP_NAME);
            Control button = window.Controls.Find("buttonUpdtViCalls", true)[0];
            Gui.StartFileDialogsIn(Gui.BinDir);

            Gui.Click(button);
            // A text file is not a sequence file, so the program shows an error box, which must be
            // closed before the next click.
            Gui.AnswerFileDialog(this.Write(Path.Combine(this.temp, "notes.txt"), "no sequence"));
            Gui.CloseMessageBox(window);

            Gui.Click(button);
            Gui.AnswerFileDialog(sequenceFile);
            string shown = Gui.WaitFor(() => Gui.Text(window, "txtOutput").Contains("... done.") ? Gui.Text(window, "txtOutput") : null);
            Assert.Contains("\tupdating step 'Measure'", shown);
            Assert.Equal(new[] { "voltage" }, Parameters(sequenceFile, "Measure"));

            Gui.Click(button);
            Gui.AnswerFileDialog(null);
            // Cancelling leaves only the main form open and adds nothing to the output.
            Gui.WaitFor(() => Application.OpenForms.Count == 1 ? window : null);
            Assert.Equal(shown, Gui.Text(window, "txtOutput"));

            Gui.Close(window, program);
            // The failed attempt on the text file leaves a stack trace through UpdateViCalls in
            // the log.
            Assert.Contains(Gui.LogLines(), x => x.Contains("RENDANOR.TsController.UpdateViCalls"));
        }
    }
}
