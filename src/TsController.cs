/*
 * Wraps a TestStand application manager and its engine to maintain the LTT setup (configuration
 * directory, user search directories, type palette files) and to reload the prototypes of LabVIEW
 * VI calls in a sequence file. The constructor starts TestStand and keeps the engine, which the
 * other methods use. Progress goes through an optional OutputMethod callback. Shutdown is a small
 * state machine: INITIALIZED moves to SHUTDOWN_PENDING in Shutdown, and the ExitApplication
 * handler moves it to SHUTDOWN_FINISHED, disposes the manager and raises ShutdownFinished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

using Interop = NationalInstruments.TestStand.Interop;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.Utility;

namespace RENDANOR
{
    public class TsController
    {
        #region types

        /// <summary>
        /// Lifecycle that Shutdown reads to decide whether to start shutting down, report that it
        /// is pending, or allow exit.
        /// </summary>
        public enum TS_CTRL_STATE
        {
            INITIALIZED = 0,
            SHUTDOWN_PENDING = 1,
            SHUTDOWN_FINISHED = 2
        }

        public enum SD_INSERT_POSITION
        {
            TOP = 0,
            BOTTOM = 1
        }

        /// <summary>
        /// Receives each progress line; clear asks the receiver to empty its display first.
        /// </summary>
        public delegate void OutputMethod(string message, bool clear = false);
        #endregion
        #region private fields

        /// <summary>
        /// Only moves forward: INITIALIZED in the constructor, SHUTDOWN_PENDING in Shutdown,
        /// SHUTDOWN_FINISHED in the ExitApplication handler.
        /// </summary>
        private TS_CTRL_STATE state;

        /// <summary>
        /// May be null, in which case Output drops every message.
        /// </summary>
        private OutputMethod output;

        /// <summary>
        /// Set only while UpdateViCalls works on a file and reset to null after the file is
        /// released.
        /// </summary>
        private SequenceFile currentSeqFile;

        #endregion
        #region events

        /// <summary>
        /// Raised after the application manager has exited and been disposed; FrmMain and Program
        /// use it to end the process.
        /// </summary>
        public event EventHandler ShutdownFinished;
        #endregion
        #region properties

        public string ConfigPath
        {
            get
            {
                // Empty string until the engine exists.
                return engine == null ? "" : engine.GetTestStandPath(TestStandPaths.TS_USERAPPLICATIONDATA_DIRECTORY);
            }
        }

        public string VersionString
        {
            get
            {
                return engine == null ? "" : engine.VersionString;
            }
        }

        public int Version
        {
            get
            {
                // Takes the text before the first space and parses it; text that does not parse,
                // such as the empty string returned without an engine, gives 0.
                string [] parts = this.VersionString.Split(' ');
                if( parts.Length >= 1 )
                {
                    int ver = 0;
                    int.TryParse(parts[0], out ver);
                    return ver;
                }
                return 0;
            }
        }

        public bool Is32Bit
        {
            get
            {
                string [] parts = this.VersionString.Split(' ');
                if( parts.Length >= 1 )
                {
                    // The result depends only on whether VersionString contains "32-bit", so an
                    // empty string gives false.
                    return this.VersionString.Contains("32-bit");
                }
                return false;
            }
        }

        private Interop.UI.Ax.AxApplicationMgr appManager { get; set; }

        private Interop.API.Engine engine { get; set; }
        #endregion

        #region ctor/dtor

        public TsController()
            : this(null)
        { }

        public TsController(OutputMethod output)
        {
            this.output = output;

            this.appManager = new Interop.UI.Ax.AxApplicationMgr();
            // Reading Handle makes the control create its window before Start is called.
            IntPtr hWnd = this.appManager.Handle;
            this.appManager.LoginOnStart = false;
            // Handlers are attached before Start so files opened or closed during startup are
            // reported; ExitApplication completes the shutdown begun in Shutdown.
            this.appManager.SequenceFileClosed += this.AppManager_SequenceFileClosed;
            this.appManager.SequenceFileOpened += this.AppManager_SequenceFileOpened;
            this.appManager.ExitApplication += AppManagerShutdownFinished;
            this.appManager.Start();

            // The engine is taken only after Start; the properties and public methods below use
            // it.
            this.engine = this.appManager.GetEngine();

            this.Output("TestStand initialized.");
            this.Output(this.ConfigPath);
            this.Output(this.VersionString);

            // Shutdown starts its work only from this state.
            this.state = TS_CTRL_STATE.INITIALIZED;
        }
        #endregion

        #region public methods

        /// <summary>
        /// Requires RENDANOR.LTT.GUI.exe beside this executable. With the exe in X\GUI, the config
        /// path becomes X\LTT TS\config. It takes effect only after a TestStand restart.
        /// </summary>
        public string SetLttTsConfigPath()
        {
            #region check for valid LTT path structure

            string currPath = Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName;
            string lttTsConfigPath = Path.Combine(Directory.GetParent(currPath).FullName, "LTT TS\\config");
            IList<string> fileNames = Directory.GetFiles(currPath).Select(x => Path.GetFileName(x)).ToArray();
            // Only the presence of the GUI executable is checked; SetTsConfigPath then throws if
            // the config directory does not exist.
            if( !fileNames.Contains("RENDANOR.LTT.GUI.exe") )
            {
                throw new Exception("This application need to be executed inside of the correct LTT directory structure to set the LTT config path.");
            }
            #endregion

            this.SetTsConfigPath(lttTsConfigPath);
            return lttTsConfigPath;
        }

        public void AddLttStepTypes()
        {
            this.Output("Adding LTT step types ...");

            #region check for valid LTT path structure

            // All three palette files are resolved from the parent of the executable's directory,
            // e.g. X\GUI gives X\LTT TS\config\RENDANOR.LTT.Types.ini.
            string currPath = Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName;
            DirectoryInfo parentDir = Directory.GetParent(currPath);
            string alljoynStepsPath = Path.Combine(parentDir.FullName, "LTT TS\\config\\RENDANOR.LTT.Types.ini");
            string messyIStepsPath = Path.Combine(parentDir.FullName, "LTT TS\\lib\\RENDANOR.MesSy\\V1\\RENDANOR.MesSyI.Types.ini");
            string messyIIStepsPath = Path.Combine(parentDir.FullName, "LTT TS\\lib\\RENDANOR.MesSy\\RENDANOR.MesSyII.Types.ini");

            // The check runs before the palette is touched, so a wrong location throws and leaves
            // the palette as it was.
            IList<string> fileNames = Directory.GetFiles(currPath).Select(x => Path.GetFileName(x)).ToArray();
            if( !fileNames.Contains("RENDANOR.LTT.GUI.exe") )
            {
                throw new Exception("This application need to be executed inside of the correct LTT directory structure to set the LTT config path.");
            }
            #endregion

            // Existing RENDANOR palette entries are removed first, so repeated calls do not stack
            // duplicates.
            this.RemoveLttStepTypes();

            // Palettes load with silent conflict handling; the list read next is the basis for the
            // new palette.
            this.engine.LoadTypePaletteFilesEx(TypeConflictHandlerTypes.TCH_SILENT_LOAD, 0);

            List<PropertyObjectFile> paletteFiles = this.engine.GetTypePaletteFileList().ToList();

            // Each file is read silently and inserted at index 0, so the last insert comes first:
            // the final order is RENDANOR.LTT.Types.ini, RENDANOR.MesSyI.Types.ini,
            // RENDANOR.MesSyII.Types.ini, then the remaining earlier entries.
            PropertyObjectFile messyIIStepsTp = this.engine.NewPropertyObjectFile(PropertyObjectFileTypes.POFile_Moveable);
            messyIIStepsTp.Path = messyIIStepsPath;
            messyIIStepsTp.ReadFile(TypeConflictHandlerTypes.TCH_SILENT_LOAD);
            paletteFiles.Insert(0, messyIIStepsTp);

            PropertyObjectFile messyIStepsTp = this.engine.NewPropertyObjectFile(PropertyObjectFileTypes.POFile_Moveable);
            messyIStepsTp.Path = messyIStepsPath;
            messyIStepsTp.ReadFile(TypeConflictHandlerTypes.TCH_SILENT_LOAD);
            paletteFiles.Insert(0, messyIStepsTp);

            PropertyObjectFile alljoynStepsTp = this.engine.NewPropertyObjectFile(PropertyObjectFileTypes.POFile_Moveable);
            alljoynStepsTp.Path = alljoynStepsPath;
            alljoynStepsTp.ReadFile(TypeConflictHandlerTypes.TCH_SILENT_LOAD);
            paletteFiles.Insert(0, alljoynStepsTp);

            // Writing the list back replaces the engine's palette list.
            this.engine.SetTypePaletteFileList(paletteFiles.ToArray());
        }

        public void RemoveLttStepTypes()
        {
            this.Output("Removing LTT step types ...");

            this.engine.LoadTypePaletteFilesEx(TypeConflictHandlerTypes.TCH_SILENT_LOAD, 0);
            List<PropertyObjectFile> paletteFiles = this.engine.GetTypePaletteFileList().ToList();

            // Iterates over a copy so entries can be removed from the list during the loop.
            foreach( var path in paletteFiles.ToArray() )
            {
                // Every palette file whose name starts with "RENDANOR." is dropped, not only those
                // added by AddLttStepTypes.
                if( Path.GetFileName(path.Path).StartsWith("RENDANOR.") )
                {
                    paletteFiles.Remove(path);
                }
            }

            // With no matching entries the unchanged list is written back.
            this.engine.SetTypePaletteFileList(paletteFiles.ToArray());
        }

        public void SetLttSearchPaths()
        {
            this.Output("Setting LTT search paths ...");

            #region check for valid LTT path structure

            string currPath = Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName;
            // For an executable in X\GUI this is X\LTT TS\lib.
            string lttTsLibPath = Path.Combine(Directory.GetParent(currPath).FullName, "LTT TS\\lib");
            IList<string> fileNames = Directory.GetFiles(currPath).Select(x => Path.GetFileName(x)).ToArray();
            if( !fileNames.Contains("RENDANOR.LTT.GUI.exe") )
            {
                throw new Exception("This application need to be executed inside of the correct LTT directory structure to set the LTT config path.");
            }
            #endregion

            // Old LTT entries are removed first so the inserts below do not leave stale copies.
            this.RemoveLttSearchPaths();

            // Both go to the top, so the lib directory ends above the executable directory; if the
            // executable directory is already a user entry without "LTT GUI" in its path, it
            // survives the removal and is only re-enabled where it is.
            this.AddSearchDirectory(currPath, false, SD_INSERT_POSITION.TOP);
            this.AddSearchDirectory(lttTsLibPath, false, SD_INSERT_POSITION.TOP);
        }

        public void RemoveLttSearchPaths()
        {
            this.Output("Removing LTT search paths ...");

            SearchDirectories sdC = this.engine.SearchDirectories;
            List<int> rmvIndex = new List<int>();
            int index = 0;
            // Positions are collected first and removed afterwards, so the enumeration runs over
            // an unchanged collection.
            foreach( Interop.API.SearchDirectory sd in sdC )
            {
                // Only user entries are considered, with a case-sensitive substring test on the
                // path.
                if( sd.Type == SearchDirectoryTypes.SD_USER )
                {
                    if( sd.Path.Contains("LTT TS\\lib") || sd.Path.Contains("LTT GUI") )
                    {
                        rmvIndex.Add(index);
                    }
                }
                index++;
            }

            // Each removal shifts later entries down by one: collected positions [2, 5] become
            // removals at 2 and then at 4.
            for( int i = 0; i < rmvIndex.Count; i++ )
            {
                sdC.Remove(rmvIndex[i]);
                for( int j = i + 1; j < rmvIndex.Count; j++ )
                {
                    // correct the index by one
                    rmvIndex[j]--;
                }
            }
        }

        public void UpdateViCalls(string sequenceFile)
        {
            this.Output($"Updating sequence file '{sequenceFile}' ...");

            // Palettes load silently before the file opens and are unloaded after it is saved.
            this.engine.LoadTypePaletteFilesEx(TypeConflictHandlerTypes.TCH_SILENT_LOAD, 0);
            // Errors while opening are not caught here and reach the caller; the loop below
            // catches only per-step load errors.
            this.currentSeqFile = this.engine.GetSequenceFileEx(sequenceFile, 16, TypeConflictHandlerTypes.TCH_SILENT_LOAD);

            // Visits every step of every sequence in every group that the StepGroups enum defines.
            for( int seqIdx = 0; seqIdx < this.currentSeqFile.NumSequences; seqIdx++ )
            {
                Interop.API.Sequence sequence = this.currentSeqFile.GetSequence(seqIdx);

                foreach( StepGroups group in Enum.GetValues(typeof(StepGroups)).Cast<StepGroups>() )
                {
                    for( int stepIdx = 0; stepIdx < sequence.GetNumSteps(group); stepIdx++ )
                    {
                        var step = sequence.GetStep(stepIdx, group);
                        var stepPo = step.AsPropertyObject();

                        // Steps with any other adapter key are neither changed nor reported.
                        if( step.AdapterKeyName.Equals("G Flexible VI Adapter") )
                        {
                            // find the called vi
                            string toPath = "";
                            // The stored VI path may point inside an .llb or .lvlibp; FindPath
                            // resolves it to the container file.
                            string fromPath = stepPo.GetValString("TS.SData.ViCall.VIPath", 0);
                            if( this.FindPath(fromPath, out toPath) )
                            {
                                try
                                {
                                    // A module that is not a LabVIEWModule leaves lvModule null;
                                    // the resulting exception is caught below like any load
                                    // failure and the step is reported as skipped.
                                    var lvModule = step.Module as Interop.AdapterAPI.LabVIEWModule;
                                    // LoadPrototype(false) reloads the call's prototype from the
                                    // VI; a failure skips only this step.
                                    lvModule.LoadPrototype(false);

                                    this.Output($"\tupdating step '{step.Name}'");
                                }
                                catch( Exception ex )
                                {
                                    this.Output($"\tskipping step '{step.Name}' (error {ex.Message})");
                                }
                            }
                            else
                            {
                                this.Output($"\tskipping step '{step.Name}' (VI '{fromPath}' not found)");
                            }
                        }
                    }
                }
            }

            // The file is saved back to the same path even when no step changed; then its modules,
            // the palettes and the file itself are released.
            this.currentSeqFile.Save(sequenceFile);
            this.currentSeqFile.UnloadModules();

            this.engine.UnloadTypePaletteFiles();

            this.engine.ReleaseSequenceFileEx(this.currentSeqFile, 0);

            this.currentSeqFile = null;

            this.Output("... done.");
        }

        public void SetTsConfigPath(string path)
        {
            #region check for valid path

            // A null or empty path is allowed and selects the default; any other path must already
            // exist.
            if( !string.IsNullOrEmpty(path) && !Directory.Exists(path) )
            {
                throw new Exception("Invalid configuration path.");
            }
            #endregion

            if( string.IsNullOrEmpty(path) )
            {
                // compute the local application configuration path
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                    string.Format("National Instruments\\TestStand {0} ({1})\\Cfg", this.Version, this.Is32Bit ? "32-bit" : "64-bit"));
            }


            this.engine.SetConfigDirectory(path, false);
            this.Output("TestStand configuration path was set to '" + path + "'.\nChanges will only take effect after restart.");
        }

        public IList<string> GetSearchPaths()
        {
            List<string> paths = new List<string>();
            foreach( Interop.API.SearchDirectory sd in this.engine.SearchDirectories )
            {
                // Disabled and blank entries are skipped; recursive ones get a tab and
                // "(recursive)" appended to the path.
                if( !sd.Disabled && !string.IsNullOrEmpty(sd.Path.Trim()) )
                {
                    paths.Add(sd.Path + (sd.SearchSubdirectories ? "\t(recursive)" : ""));
                }
            }
            return paths;
        }

        public IList<string> GetTypePalette()
        {
            this.engine.LoadTypePaletteFilesEx(TypeConflictHandlerTypes.TCH_SILENT_LOAD, 0);
            // Loads the palette first, then returns each file's path in palette order.
            return this.engine.GetTypePaletteFileList().Select(x => x.Path).ToList();
        }

        public void AddSearchDirectory(string path, bool withSubDirs = false, SD_INSERT_POSITION pos = SD_INSERT_POSITION.TOP)
        {
            // Directories that do not exist are ignored without an error.
            if( Directory.Exists(path) )
            {
                SearchDirectories sds = this.engine.SearchDirectories;
                foreach( Interop.API.SearchDirectory sd in sds )
                {
                    // A user entry with exactly the same path (case-sensitive) is re-enabled if
                    // needed and nothing is inserted, so repeated calls add no duplicates.
                    if( (sd.Type == SearchDirectoryTypes.SD_USER) && sd.Path.Equals(path) )
                    {
                        if( sd.Disabled )
                        {
                            sd.Disabled = false;
                        }
                        return;
                    }
                }
                // TOP inserts at index 0; BOTTOM passes -1.
                sds.Insert(path, pos == SD_INSERT_POSITION.TOP ? 0 : -1, withSubDirs);
            }
        }

        public bool Shutdown()
        {
            // The first call sets SHUTDOWN_PENDING before stopping anything, so a repeated call
            // while TestStand exits returns true instead of starting again; once the
            // ExitApplication handler has run it returns false.
            if( this.state == TS_CTRL_STATE.INITIALIZED )
            {
                this.Output("Shutting down ...");

                this.state = TS_CTRL_STATE.SHUTDOWN_PENDING;

                // Running executions are aborted and loaded modules and palettes released before
                // the application manager is asked to shut down.
                this.appManager.GetEngine().AbortAll();
                this.appManager.GetEngine().UnloadAllModules();
                this.appManager.GetEngine().UnloadTypePaletteFiles();

                // The result is passed through; FrmMain uses it as the FormClosing cancel flag and
                // Program to decide whether to run a message loop.
                return this.appManager.Shutdown();
            }
            else if( this.state == TS_CTRL_STATE.SHUTDOWN_FINISHED )
            {
                return false;
            }
            else
            {
                return true;
            }
        }
        #endregion
        #region event handling

        private void AppManagerShutdownFinished(object sender, EventArgs e)
        {
            // State is set first so a Shutdown call made by the listeners below returns false and
            // lets the window close.
            this.state = TS_CTRL_STATE.SHUTDOWN_FINISHED;

            this.Output("... shutdown finished.");

            // Handlers are detached before the manager is disposed.
            this.appManager.SequenceFileClosed -= this.AppManager_SequenceFileClosed;
            this.appManager.SequenceFileOpened -= this.AppManager_SequenceFileOpened;
            this.appManager.ExitApplication -= this.AppManagerShutdownFinished;

            this.appManager.Dispose();
            // A synchronous garbage collection follows Dispose, before listeners are told and may
            // end the process.
            TSHelper.DoSynchronousGCForCOMObjectDestruction();

            if( this.ShutdownFinished != null )
            {
                this.ShutdownFinished(this, new EventArgs());
            }
        }

        private void AppManager_SequenceFileOpened(object sender, Interop.UI.Ax._ApplicationMgrEvents_SequenceFileOpenedEvent e)
        {
            this.Output($"Sequence file '{e.@file.Path}' loaded.");
        }

        private void AppManager_SequenceFileClosed(object sender, Interop.UI.Ax._ApplicationMgrEvents_SequenceFileClosedEvent e)
        {
            this.Output($"Sequence file '{e.pathName}' closed.");
        }
        #endregion
        #region private methods

        private bool FindPath(string path, out string foundPath)
        {
            foundPath = "";

            int pos = path.IndexOf(".llb");
            if( pos >= 0 )
            {
                path = path.Substring(0, pos + 4);
            }
            // This test runs on the path as already shortened for .llb.
            pos = path.IndexOf(".lvlibp");
            if( pos >= 0 )
            {
                path = path.Substring(0, pos + 7);
            }

            FindPathStatusValues reason;
            this.appManager.GetEngine().FindPath(path, out foundPath, out reason);

            // A unique and an ambiguous match both count as found; foundPath holds the engine's
            // result.
            return reason == FindPathStatusValues.FindPath_FileFound ||
                   reason == FindPathStatusValues.FindPath_FoundAmbiguous;
        }

        /// <summary>
        /// With no callback set, messages are dropped; clear defaults to false.
        /// </summary>
        private void Output(string message, bool clear = false)
        {
            if( this.output != null )
            {
                this.output(message, clear);
            }
        }
        #endregion
    }
}
