using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;

using Xunit;

// The program's window, its log and the engine folder are one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RENDANOR.Tests
{
    /// <summary>Gives each test an engine folder of its own and removes it afterwards.</summary>
    public abstract class EngineTest : IDisposable
    {
        public const string APP_NAME = "RENDANOR.TS.Updater";

        protected readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        protected readonly List<string> output = new List<string>();

        protected EngineTest()
        {
            // The engine keeps its files under LocalApplicationData, which follows XDG_DATA_HOME here.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(this.temp, "data"));
        }

        protected string EngineFile(string name)
        {
            return Path.Combine(this.temp, "data", "TestStand", name);
        }

        protected string Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        protected TsController Start()
        {
            return new TsController((message, clear) => this.output.Add(message));
        }

        /// <summary>A step of the given adapter that calls viPath with one parameter, "old".</summary>
        protected static string Step(string name, string viPath, string adapter = "G Flexible VI Adapter")
        {
            return $"<Step Name=\"{name}\" Adapter=\"{adapter}\"><Property Name=\"TS.SData.ViCall.VIPath\" Value=\"{viPath}\" /><Parameter>old</Parameter></Step>";
        }

        /// <summary>Writes a sequence file in the temporary folder, one sequence for each text of step groups.</summary>
        protected string SequenceFile(string name, params string[] sequences)
        {
            return this.Write(Path.Combine(this.temp, name), "<SequenceFile>" + string.Concat(sequences.Select(x => "<Sequence>" + x + "</Sequence>")) + "</SequenceFile>");
        }

        protected static string[] Parameters(string sequenceFile, string step)
        {
            return XDocument.Load(sequenceFile).Descendants("Step").Single(x => (string)x.Attribute("Name") == step).Elements("Parameter").Select(x => x.Value).ToArray();
        }

        public virtual void Dispose()
        {
            Directory.Delete(this.temp, true);
        }
    }

    /// <summary>Drives the program's window as a user would, on a thread of its own.</summary>
    public static class Gui
    {
        public static string BinDir => Path.GetDirectoryName(typeof(FrmMain).Assembly.Location);

        public static string LogPath => Path.Combine(BinDir, EngineTest.APP_NAME + ".log");

        /// <summary>Runs the program's entry point without arguments until it returns.</summary>
        public static Thread Start()
        {
            Thread thread = new Thread(() => typeof(FrmMain).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return thread;
        }

        /// <summary>Closes the window and waits until the entry point has returned.</summary>
        public static void Close(Form form, Thread thread)
        {
            form.BeginInvoke(new Action(form.Close));
            Assert.True(thread.Join(20000), "the program did not end");

            // Main adds its exception handler at each start; drop it so the next start in this
            // process adds the only one.
            MethodInfo handler = typeof(FrmMain).Assembly.GetType("RENDANOR.Program").GetMethod("Application_ThreadException", BindingFlags.Static | BindingFlags.NonPublic);
            Application.ThreadException -= (ThreadExceptionEventHandler)Delegate.CreateDelegate(typeof(ThreadExceptionEventHandler), handler);
        }

        public static string[] LogLines()
        {
            // A line is "<time>: <message>".
            return File.ReadAllLines(LogPath).Select(x => x.Substring(x.IndexOf(": ") + 2)).ToArray();
        }

        /// <summary>Waits for the message box captioned with the program's name, and closes it.</summary>
        public static void CloseMessageBox(Form window)
        {
            Form box = WaitFor(() => Application.OpenForms.Cast<Form>().FirstOrDefault(x => x != window && x.Text == EngineTest.APP_NAME && x.Visible));
            box.Invoke(new Action(box.Close));
        }

        public static Form WaitForForm(string text)
        {
            return WaitFor(() => Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text == text && x.Visible));
        }

        public static T WaitFor<T>(Func<T> find) where T : class
        {
            for( int i = 0; i < 200; i++ )
            {
                T found = find();
                if( found != null )
                {
                    return found;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("waited in vain");
        }

        public static string Text(Form form, string name)
        {
            return (string)form.Invoke(new Func<string>(() => form.Controls.Find(name, true)[0].Text));
        }

        /// <summary>
        /// Posts a left click into Mono's message queue, so that the handler runs inside the window
        /// procedure, as for a click of the mouse.
        /// </summary>
        public static void Click(Control control)
        {
            Type msg = typeof(Form).Assembly.GetType("System.Windows.Forms.Msg");
            MethodInfo post = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUI").GetMethod("PostMessage", BindingFlags.Static | BindingFlags.NonPublic, null, new[] { typeof(IntPtr), msg, typeof(IntPtr), typeof(IntPtr) }, null);
            IntPtr handle = (IntPtr)control.Invoke(new Func<IntPtr>(() => control.Handle));
            post.Invoke(null, new object[] { handle, Enum.ToObject(msg, 0x201), (IntPtr)1, (IntPtr)0x50005 });
            post.Invoke(null, new object[] { handle, Enum.ToObject(msg, 0x202), IntPtr.Zero, (IntPtr)0x50005 });
        }

        /// <summary>
        /// Mono's file dialogs open in the last folder they showed, and stop at a warning when it is
        /// gone, as a test's folder soon is: have them open in folder.
        /// </summary>
        public static void StartFileDialogsIn(string folder)
        {
            typeof(Form).Assembly.GetType("System.Windows.Forms.MWFConfig").GetMethod("SetValue").Invoke(null, new object[] { "FileDialog", "LastFolder", folder });
        }

        /// <summary>Answers the open file dialog with fileName, or cancels it for null.</summary>
        public static void AnswerFileDialog(string fileName)
        {
            Form dialog = WaitForForm("Select a TestStand sequence file");
            dialog.BeginInvoke(new Action(() =>
            {
                if( fileName != null )
                {
                    dialog.Controls.OfType<ComboBox>().First(x => x.DropDownStyle == ComboBoxStyle.DropDown).Text = fileName;
                }
                dialog.Controls.OfType<Button>().First(x => x.Text == (fileName != null ? "Open" : "Cancel")).PerformClick();
            }));
        }
    }
}
