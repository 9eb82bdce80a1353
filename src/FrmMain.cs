/*
 * Main window that lets a user pick a sequence file and hands it to a TsController, whose progress
 * messages go both to the log and to the read-only text box. The controller is created in the
 * constructor, so TestStand starts when the form is built. Closing is two-phase: the first
 * FormClosing starts the controller's shutdown and stays cancelled while it is pending; when
 * ShutdownFinished arrives, the log is closed and Application.Exit closes the form again, and this
 * time Shutdown returns false so the close goes through.
 */
using System;
using System.Windows.Forms;

namespace RENDANOR
{
    public partial class FrmMain : Form
    {

        #region properties

        public TsController Controller { get; private set; }
        #endregion

        #region ctor/dtor

        public FrmMain()
        {
            this.InitializeComponent();

            // Appending keeps lines from earlier runs, unlike the command-line mode in Program,
            // which starts a fresh log.
            Logger.Init(Program.APP_NAME, true);

            this.Controller = new TsController(this.OutputMessage);

            this.Text = Program.APP_NAME;

            // subscribe events
            this.FormClosing += this.FrmMain_FormClosing;
            this.Load += this.FrmMain_Load;

            this.Controller.ShutdownFinished += this.Controller_ShutdownFinished;
        }
        #endregion

        #region event handling

        private void FrmMain_Load(object sender, EventArgs e)
        {
        }

        private void FrmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            e.Cancel = this.Controller.Shutdown();
        }

        private void Controller_ShutdownFinished(object sender, EventArgs e)
        {
            Logger.Close();
            Application.Exit();
        }

        private void buttonUpdateViCalls_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = "Select a TestStand sequence file";
            dialog.Filter = "Sequence file|*.seq|All files|*.*";
            dialog.CheckFileExists = true;
            dialog.CheckPathExists = true;
            if( dialog.ShowDialog(this) == DialogResult.OK )
            {
                // UpdateViCalls runs synchronously on the UI thread, so the window does not
                // respond until the file has been processed and saved.
                this.Controller.UpdateViCalls(dialog.FileName);
            }
        }
        #endregion

        #region view methods

        private void OutputMessage(string message, bool clear)
        {
            Logger.Log(message);

            // Messages may arrive from another thread; Invoke runs the clear and the append on the
            // control's thread and waits for each.
            if( txtOutput.InvokeRequired )
            {
                if( clear )
                {
                    txtOutput.Invoke(new Action(() => txtOutput.Clear()));
                }
                txtOutput.Invoke(new Action(() => txtOutput.AppendText(message + Environment.NewLine)));
            }
            else
            {
                if( clear )
                {
                    txtOutput.Clear();
                }
                txtOutput.AppendText(message + Environment.NewLine);
            }
        }
        #endregion
    }
}
