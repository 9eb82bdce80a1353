// Stand-in for NI TestStand's engine, which these machines lack: only the members that RENDANOR's
// TsController calls. It keeps its files in plain text under its user application data folder
// (see the README) and finds files through its search directories.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using NationalInstruments.TestStand.Interop.UI.Ax;

namespace NationalInstruments.TestStand.Interop.API
{
    public enum TestStandPaths { TS_USERAPPLICATIONDATA_DIRECTORY }

    public enum TypeConflictHandlerTypes { TCH_SILENT_LOAD }

    public enum PropertyObjectFileTypes { POFile_Moveable }

    public enum SearchDirectoryTypes { SD_ENGINE, SD_USER }

    public enum FindPathStatusValues { FindPath_FileNotFound, FindPath_FileFound, FindPath_FoundAmbiguous }

    public class Engine
    {
        private readonly AxApplicationMgr manager;

        private readonly string userDirectory;

        private readonly string configDirectory;

        private List<string> typePalettePaths;

        // null while the type palette files are not loaded
        private PropertyObjectFile[] typePaletteFiles;

        internal Engine(AxApplicationMgr manager)
        {
            this.manager = manager;
            this.userDirectory = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TestStand")).FullName;
            this.configDirectory = File.Exists(this.ConfigDirectoryFile) ? File.ReadAllText(this.ConfigDirectoryFile).Trim() : Path.Combine(this.userDirectory, "Cfg");
            this.SearchDirectories = new SearchDirectories(ReadLines(this.SearchDirectoriesFile).Select(ParseSearchDirectory));
            this.typePalettePaths = ReadLines(this.TypePalettesFile).ToList();
        }

        public string VersionString
        {
            get { return "2019 (stand-in) " + (Environment.Is64BitProcess ? "64-bit" : "32-bit"); }
        }

        public SearchDirectories SearchDirectories { get; }

        private string ConfigDirectoryFile => Path.Combine(this.userDirectory, "ConfigDirectory.txt");

        private string SearchDirectoriesFile => Path.Combine(this.configDirectory, "SearchDirectories.txt");

        private string TypePalettesFile => Path.Combine(this.configDirectory, "TypePalettes.txt");

        public string GetTestStandPath(TestStandPaths path)
        {
            return this.userDirectory;
        }

        /// <summary>Takes effect at the next start; the stand-in never copies files.</summary>
        public void SetConfigDirectory(string path, bool copyFiles)
        {
            File.WriteAllText(this.ConfigDirectoryFile, path);
        }

        public void LoadTypePaletteFilesEx(TypeConflictHandlerTypes handler, int options)
        {
            if( this.typePaletteFiles == null )
            {
                this.typePaletteFiles = this.typePalettePaths.Select(x => new PropertyObjectFile { Path = x }).ToArray();
            }
        }

        public PropertyObjectFile[] GetTypePaletteFileList()
        {
            return this.typePaletteFiles ?? new PropertyObjectFile[0];
        }

        public void SetTypePaletteFileList(PropertyObjectFile[] files)
        {
            this.typePaletteFiles = files;
            this.typePalettePaths = files.Select(x => x.Path).ToList();
        }

        public void UnloadTypePaletteFiles()
        {
            this.typePaletteFiles = null;
        }

        public PropertyObjectFile NewPropertyObjectFile(PropertyObjectFileTypes type)
        {
            return new PropertyObjectFile();
        }

        /// <summary>
        /// A rooted path is found when it exists. A relative one is looked up in the enabled search
        /// directories in order, in their subfolders too where they are recursive; a file or a
        /// folder counts.
        /// </summary>
        public void FindPath(string path, out string foundPath, out FindPathStatusValues status)
        {
            IEnumerable<string> candidates = new[] { path };
            if( !Path.IsPathRooted(path) )
            {
                candidates = this.SearchDirectories.Where(x => !x.Disabled)
                    .SelectMany(x => (x.SearchSubdirectories && Directory.Exists(x.Path)) ? Directory.GetDirectories(x.Path, "*", SearchOption.AllDirectories).Prepend(x.Path) : new[] { x.Path })
                    .Select(x => Path.Combine(x, path));
            }
            string[] found = candidates.Where(x => File.Exists(x) || Directory.Exists(x)).Distinct().ToArray();

            foundPath = found.FirstOrDefault() ?? "";
            status = found.Length == 0 ? FindPathStatusValues.FindPath_FileNotFound
                   : found.Length == 1 ? FindPathStatusValues.FindPath_FileFound
                   : FindPathStatusValues.FindPath_FoundAmbiguous;
        }

        /// <summary>Throws when the file is not a sequence file.</summary>
        public SequenceFile GetSequenceFileEx(string path, int options, TypeConflictHandlerTypes handler)
        {
            SequenceFile file = new SequenceFile(this, path);
            this.manager.OnSequenceFileOpened(file);
            return file;
        }

        public void ReleaseSequenceFileEx(SequenceFile file, int options)
        {
            this.manager.OnSequenceFileClosed(file.Path);
        }

        /// <summary>The stand-in runs no executions, so there is nothing to abort.</summary>
        public void AbortAll()
        {
        }

        /// <summary>The stand-in's modules hold nothing, so there is nothing to unload.</summary>
        public void UnloadAllModules()
        {
        }

        /// <summary>Writes the search directories and the type palette list to the configuration folder.</summary>
        internal void SaveConfiguration()
        {
            Directory.CreateDirectory(this.configDirectory);
            File.WriteAllLines(this.SearchDirectoriesFile, this.SearchDirectories.Select(x =>
                (x.Type == SearchDirectoryTypes.SD_USER ? "user" : "engine") + (x.Disabled ? ",disabled" : "") + (x.SearchSubdirectories ? ",recursive" : "") + "\t" + x.Path));
            File.WriteAllLines(this.TypePalettesFile, this.typePalettePaths);
        }

        /// <summary>A line is "FLAGS&lt;tab&gt;PATH", FLAGS a comma-separated list of user, disabled and recursive.</summary>
        private static SearchDirectory ParseSearchDirectory(string line)
        {
            string[] parts = line.Split(new[] { '\t' }, 2);
            string[] flags = parts[0].Split(',');
            return new SearchDirectory
            {
                Path = parts.Length > 1 ? parts[1] : "",
                Type = flags.Contains("user") ? SearchDirectoryTypes.SD_USER : SearchDirectoryTypes.SD_ENGINE,
                Disabled = flags.Contains("disabled"),
                SearchSubdirectories = flags.Contains("recursive")
            };
        }

        private static IEnumerable<string> ReadLines(string file)
        {
            return File.Exists(file) ? File.ReadAllLines(file).Where(x => x.Trim() != "") : Enumerable.Empty<string>();
        }
    }

    public class SearchDirectory
    {
        public string Path { get; set; }

        public SearchDirectoryTypes Type { get; set; }

        public bool Disabled { get; set; }

        public bool SearchSubdirectories { get; set; }
    }

    public class SearchDirectories : IEnumerable<SearchDirectory>
    {
        private readonly List<SearchDirectory> entries;

        internal SearchDirectories(IEnumerable<SearchDirectory> entries)
        {
            this.entries = entries.ToList();
        }

        /// <summary>Adds a user entry at index, or at the end for -1.</summary>
        public void Insert(string path, int index, bool searchSubdirectories)
        {
            SearchDirectory entry = new SearchDirectory { Path = path, Type = SearchDirectoryTypes.SD_USER, SearchSubdirectories = searchSubdirectories };
            if( index < 0 )
            {
                this.entries.Add(entry);
            }
            else
            {
                this.entries.Insert(index, entry);
            }
        }

        public void Remove(int index)
        {
            this.entries.RemoveAt(index);
        }

        public IEnumerator<SearchDirectory> GetEnumerator()
        {
            return this.entries.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    public class PropertyObjectFile
    {
        public string Path { get; set; }

        /// <summary>Reads the file at Path; throws when it is missing.</summary>
        public void ReadFile(TypeConflictHandlerTypes handler)
        {
            File.ReadAllText(this.Path);
        }
    }
}
