/*
 * Entry point with two modes: given an existing file as its first argument, it updates that
 * sequence file without a window and logs to a fresh file; otherwise it starts the FrmMain window
 * through the TestStand launcher helper, passing DisplayError as its error callback. Unhandled
 * exceptions on the UI thread are logged and shown in a message box instead of ending the process.
 */
using System;
using System.Threading;
using System.Windows.Forms;

using NationalInstruments.TestStand.Utility;

namespace RENDANOR
{
    static class Program
    {

        #region constants

        public const string APP_NAME = "RENDANOR.TS.Updater";
        #endregion

        #region entry point

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // CatchException routes exceptions from UI event handlers to
            // Application_ThreadException, after which the message loop goes on.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);

            // A missing argument, or one that does not name an existing file, falls through to the
            // windowed mode.
            if( (args.Length > 0) && System.IO.File.Exists(args[0]) )
            {
                Logger.Init(APP_NAME, false);

                TsController controller = new TsController(OutputMessage);
                // ExitThread ends the message loop started below once TestStand has finished
                // shutting down.
                controller.ShutdownFinished += (sender, e) => Application.ExitThread();
                controller.UpdateViCalls(args[0]);
                // Shutdown returns true while it is pending: messages are then handled until
                // ShutdownFinished ends the loop, so the log is closed after the final message.
                if( controller.Shutdown() )
                {
                    Application.Run();
                }

                Logger.Close();
            }
            else
            {
                LaunchTestStandApplicationInNewDomain.LaunchProtected(MainEntryPoint, args, APP_NAME, DisplayError);
            }
        }

        /// <summary>
        /// Headless output goes only to the log; the clear flag has no effect here.
        /// </summary>
        private static void OutputMessage(string message, bool clear)
        {
            Logger.Log(message);
        }
        #endregion
        #region main

        private static void MainEntryPoint(string[] args)
        {
            // args are not used; the form creates its own controller.
            ApplicationWrapper.Run(new FrmMain());
        }
        #endregion
        #region threads interaction

        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            // The full exception is logged, while the user sees only its message.
            Logger.LogError(e.Exception);
            DisplayError(APP_NAME, e.Exception.Message);
        }
        #endregion
        #region error handling

        private static void DisplayError(string caption, string message)
        {
            MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        #endregion
    }
}
