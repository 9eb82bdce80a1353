/*
 * Writes timestamped lines to one <name>.log file in the executing assembly's directory, shared by
 * the whole process.
 */
using System;
using System.IO;
using System.Reflection;

namespace RENDANOR
{
    public static class Logger
    {

        /// <summary>
        /// Every member locks on this object, so lines from different threads do not interleave and
        /// the writer is not replaced while in use.
        /// </summary>
        private static object logOperation = new object();

        private static StreamWriter logFile = null;

        public static void Init(string logName, bool append = false)
        {
            lock( logOperation )
            {
                // A second Init closes the current writer first; with append false an existing
                // file is truncated.
                if( logFile != null )
                {
                    logFile.Close();
                    logFile.Dispose();
                    logFile = null;
                }
                logFile = new StreamWriter(Path.Combine(Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName, logName + ".log"), append);
            }
        }

        public static void Log( string message )
        {
            lock( logOperation )
            {
                // Before Init, messages are silently dropped.
                if( logFile != null )
                {
                    logFile.WriteLine(DateTime.Now.ToLongTimeString() + ": " + message);
                }
            }
        }

        public static void LogError(Exception ex)
        {
            lock( logOperation )
            {
                if( logFile != null )
                {
                    // The time goes on its own line, followed by the full exception text including
                    // the stack trace.
                    logFile.WriteLine(DateTime.Now.ToLongTimeString() + ":");
                    logFile.WriteLine(ex.ToString());
                }
            }
        }

        public static void Close()
        {
            lock( logOperation )
            {
                if( logFile != null )
                {
                    logFile.Close();
                    logFile.Dispose();
                }
            }
        }

    }
}
