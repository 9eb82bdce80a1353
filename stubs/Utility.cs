// Stand-in for NI TestStand's utility classes, which these machines lack: only the members that
// RENDANOR's Program calls. The application runs in the caller's own domain.
using System;
using System.Windows.Forms;

namespace NationalInstruments.TestStand.Utility
{
    public static class LaunchTestStandApplicationInNewDomain
    {
        /// <summary>
        /// Runs the entry point; an exception from it is shown through displayError, captioned
        /// with the application's name.
        /// </summary>
        public static void LaunchProtected(Action<string[]> entryPoint, string[] args, string appName, Action<string, string> displayError)
        {
            try
            {
                entryPoint(args);
            }
            catch( Exception ex )
            {
                displayError(appName, ex.Message);
            }
        }
    }

    public static class ApplicationWrapper
    {
        public static void Run(Form form)
        {
            Application.Run(form);
        }
    }

    public static class TSHelper
    {
        public static void DoSynchronousGCForCOMObjectDestruction()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}
