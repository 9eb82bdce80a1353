/*
 * Tests how the controller reads and changes the engine configuration: the configuration path, the
 * search directories and the type palettes, including the LTT entries it adds and removes. Each
 * test starts a controller from the EngineTest base, changes a setting and reads it back. Many
 * tests then shut down and start again, to show the change was written to the configuration files
 * and not only held in memory. Tests that need the LTT layout build it with MakeLttStructure next
 * to Gui.BinDir, outside the temp folder, so Dispose removes it before the base cleanup runs.
 */
using System;
using System.IO;
using System.Linq;

using Xunit;

namespace RENDANOR.Tests
{
    public class ConfigTests : EngineTest
    {
        /// <summary>
        /// Parent of the program's folder; the "LTT TS" tree is built here, outside the test's temp
        /// folder, which is why Dispose deletes it by hand.
        /// </summary>
        private static string Parent => Directory.GetParent(Gui.BinDir).FullName;

        /// <summary>
        /// An empty file with this name in the program's folder is all the tests create for the LTT
        /// GUI; SetLttTsConfigPath throws until it exists.
        /// </summary>
        private static string Marker => Path.Combine(Gui.BinDir, "RENDANOR.LTT.GUI.exe");

        /// <summary>The LTT structure: its GUI beside the program, and LTT TS beside the program's folder.</summary>
        private void MakeLttStructure()
        {
            this.Write(Marker, "");
            // Both folders are needed: SetLttTsConfigPath returns the config folder and
            // SetLttSearchPaths puts the lib folder first.
            Directory.CreateDirectory(Path.Combine(Parent, "LTT TS", "config"));
            Directory.CreateDirectory(Path.Combine(Parent, "LTT TS", "lib"));
        }

        public override void Dispose()
        {
            File.Delete(Marker);
            // The check is needed because Directory.Delete throws on a missing folder, and most
            // tests never build the tree.
            if( Directory.Exists(Path.Combine(Parent, "LTT TS")) )
            {
                Directory.Delete(Path.Combine(Parent, "LTT TS"), true);
            }
            base.Dispose();
        }

        [Fact]
        public void VersionAndBitnessAreReadFromTheEngine()
        {
            TsController controller = this.Start();

            Assert.Equal(Path.Combine(this.temp, "data", "TestStand"), controller.ConfigPath);
            Assert.Equal(2019, controller.Version);
            // The expected bitness follows the test process, so this passes on both 32-bit and
            // 64-bit runs.
            Assert.Equal(!Environment.Is64BitProcess, controller.Is32Bit);
        }

        [Fact]
        public void SetTsConfigPathTakesEffectAfterRestart()
        {
            string config = Path.Combine(this.temp, "config");
            // Entries are a kind, a tab, then the directory; this one user entry is what the
            // restarted controller must report below.
            this.Write(Path.Combine(config, "SearchDirectories.txt"), "user\t" + this.temp);
            TsController controller = this.Start();

            // A folder that does not exist is rejected with a plain Exception carrying exactly
            // this message.
            Assert.Equal("Invalid configuration path.", Assert.Throws<Exception>(() => controller.SetTsConfigPath(Path.Combine(this.temp, "missing"))).Message);
            controller.SetTsConfigPath(null);
            // Null returns to the engine's default folder, which the last output line names with
            // the running bitness, e.g. "(64-bit)\Cfg'" on a 64-bit run.
            Assert.Contains($"National Instruments\\TestStand 2019 ({(controller.Is32Bit ? "32" : "64")}-bit)\\Cfg'", this.output.Last());

            controller.SetTsConfigPath(config);
            // The new path is not read until restart: the running controller still lists no search
            // paths, while the fresh start below lists the user entry written above.
            Assert.Empty(controller.GetSearchPaths());
            controller.Shutdown();
            Assert.Equal(new[] { this.temp }, this.Start().GetSearchPaths());
        }

        [Fact]
        public void SetLttTsConfigPathNeedsTheLttGui()
        {
            TsController controller = this.Start();
            Assert.Throws<Exception>(() => controller.SetLttTsConfigPath());

            this.MakeLttStructure();
            string config = Path.Combine(Parent, "LTT TS\\config");
            Assert.Equal(config, controller.SetLttTsConfigPath());
            Assert.StartsWith($"TestStand configuration path was set to '{config}'.", this.output.Last());
        }

        [Fact]
        public void AddSearchDirectoryPlacesReEnablesAndKeepsAfterRestart()
        {
            // Five folders under temp; index 0 to 4 are top, bottom, again, off, recursive.
            string[] dirs = "top bottom again off recursive".Split().Select(x => Directory.CreateDirectory(Path.Combine(this.temp, x)).FullName).ToArray();
            // Seeds the list with disabled user entries for "again" and "off", an engine entry
            // with a blank path and a recursive engine entry.
            this.Write(this.EngineFile("Cfg/SearchDirectories.txt"), $"user,disabled\t{dirs[2]}\nuser,disabled\t{dirs[3]}\nengine\t \nengine,recursive\t{dirs[4]}\n");
            TsController controller = this.Start();

            controller.AddSearchDirectory(dirs[2], true, TsController.SD_INSERT_POSITION.BOTTOM);
            controller.AddSearchDirectory(dirs[0]);
            controller.AddSearchDirectory(dirs[1], true, TsController.SD_INSERT_POSITION.BOTTOM);
            controller.AddSearchDirectory(dirs[0], false, TsController.SD_INSERT_POSITION.BOTTOM);
            controller.AddSearchDirectory(Path.Combine(this.temp, "missing"));

            // Trace: "again" is enabled where it stands, without the recursive mark; "top" goes
            // first; "bottom" is added last as recursive; the second "top" call adds nothing; the
            // missing folder is skipped; "off" stays disabled and is not listed.
            string[] expected = { dirs[0], dirs[2], dirs[4] + "\t(recursive)", dirs[1] + "\t(recursive)" };
            Assert.Equal(expected, controller.GetSearchPaths());
            controller.Shutdown();
            // Reading the same list after a restart shows the changes were saved.
            Assert.Equal(expected, this.Start().GetSearchPaths());
        }

        [Fact]
        public void LttSearchPathsComeFirstOnceAndOnlyUserLttEntriesAreRemoved()
        {
            this.MakeLttStructure();
            string gui = Directory.CreateDirectory(Path.Combine(this.temp, "LTT GUI")).FullName;
            string other = Directory.CreateDirectory(Path.Combine(this.temp, "other")).FullName;
            // Two user entries lie under the "LTT GUI" folder, one engine entry names the same
            // folder, and "other" is unrelated.
            this.Write(this.EngineFile("Cfg/SearchDirectories.txt"), $"user\t{gui}\nengine\t{gui}\nuser\t{gui}/sub\nuser\t{other}\n");
            TsController controller = this.Start();

            controller.RemoveLttSearchPaths();
            // Only the user entries under "LTT GUI" go; the engine entry for the same folder
            // stays.
            Assert.Equal(new[] { gui, other }, controller.GetSearchPaths());

            controller.SetLttSearchPaths();
            controller.SetLttSearchPaths();
            // After two calls, the lib folder and the program's folder each appear once, ahead of
            // the existing entries.
            Assert.Equal(new[] { Path.Combine(Parent, "LTT TS\\lib"), Gui.BinDir, gui, other }, controller.GetSearchPaths());
        }

        [Fact]
        public void LttStepTypesComeFirstAndEveryRendanorPaletteIsRemoved()
        {
            this.MakeLttStructure();
            // Only this palette's name starts with the prefix the test expects every LTT call to
            // clear.
            string old = Path.Combine(this.temp, "RENDANOR.Old.ini");
            string other = Path.Combine(this.temp, "Other.ini");
            this.Write(this.EngineFile("Cfg/TypePalettes.txt"), old + "\n" + other + "\n");
            TsController controller = this.Start();
            Assert.Equal(new[] { old, other }, controller.GetTypePalette());

            string[] ltt = { "LTT TS\\config\\RENDANOR.LTT.Types.ini", "LTT TS\\lib\\RENDANOR.MesSy\\V1\\RENDANOR.MesSyI.Types.ini", "LTT TS\\lib\\RENDANOR.MesSy\\RENDANOR.MesSyII.Types.ini" };
            ltt = ltt.Select(x => Path.Combine(Parent, x)).ToArray();
            // The three .ini files don't exist yet, so adding them fails; ThrowsAny also accepts
            // subclasses of IOException.
            Assert.ThrowsAny<IOException>(() => controller.AddLttStepTypes());
            foreach( string file in ltt )
            {
                this.Write(file, "");
            }
            controller.AddLttStepTypes();
            controller.AddLttStepTypes();
            // Two calls give each LTT palette once, at the front, and drop the old prefixed
            // palette while keeping "Other.ini".
            Assert.Equal(ltt.Concat(new[] { other }), controller.GetTypePalette());

            controller.Shutdown();
            controller = this.Start();
            Assert.Equal(ltt.Concat(new[] { other }), controller.GetTypePalette());
            controller.RemoveLttStepTypes();
            // Removing the LTT palettes leaves only the unrelated one, even after the restart
            // above.
            Assert.Equal(new[] { other }, controller.GetTypePalette());
        }
    }
}
