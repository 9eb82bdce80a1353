// Stand-in for NI TestStand's application manager control, which these machines lack: only the
// members that RENDANOR's TsController calls. It owns one Engine and raises its events.
using System;
using System.Windows.Forms;

using NationalInstruments.TestStand.Interop.API;

namespace NationalInstruments.TestStand.Interop.UI.Ax
{
    public class _ApplicationMgrEvents_SequenceFileOpenedEvent
    {
        public SequenceFile file;
    }

    public class _ApplicationMgrEvents_SequenceFileClosedEvent
    {
        public string pathName;
    }

    public class AxApplicationMgr : Control
    {
        private Engine engine;

        /// <summary>The stand-in has no users, so nobody is asked to log in either way.</summary>
        public bool LoginOnStart { get; set; }

        public event EventHandler<_ApplicationMgrEvents_SequenceFileOpenedEvent> SequenceFileOpened;
        public event EventHandler<_ApplicationMgrEvents_SequenceFileClosedEvent> SequenceFileClosed;
        public event EventHandler ExitApplication;

        public void Start()
        {
            this.engine = new Engine(this);
        }

        public Engine GetEngine()
        {
            return this.engine;
        }

        /// <summary>
        /// Saves the engine's configuration and returns true: the shutdown is pending until
        /// ExitApplication is raised later on this control's thread.
        /// </summary>
        public bool Shutdown()
        {
            this.engine.SaveConfiguration();
            this.BeginInvoke(new Action(() => this.ExitApplication?.Invoke(this, EventArgs.Empty)));
            return true;
        }

        internal void OnSequenceFileOpened(SequenceFile file)
        {
            this.SequenceFileOpened?.Invoke(this, new _ApplicationMgrEvents_SequenceFileOpenedEvent { file = file });
        }

        internal void OnSequenceFileClosed(string pathName)
        {
            this.SequenceFileClosed?.Invoke(this, new _ApplicationMgrEvents_SequenceFileClosedEvent { pathName = pathName });
        }
    }
}
