/*
 * Checks which VI references UpdateViCalls counts as found: one name present in two search
 * directories, and a path through a packed library folder whose VI is absent.
 */
using System.IO;
using System.Linq;

using Xunit;

namespace RENDANOR.Tests
{
    public class UpdateViCallsTests : EngineTest
    {
        [Fact]
        public void PackedLibraryCutAndAmbiguousMatchCountAsFound()
        {
            string first = Path.Combine(this.temp, "first");
            string second = Path.Combine(this.temp, "second");
            this.Write(Path.Combine(first, "twice.vi"), "from first\n");
            this.Write(Path.Combine(second, "twice.vi"), "from second\n");
            Directory.CreateDirectory(Path.Combine(second, "pack.lvlibp"));
            // "first" is listed before "second", so search order decides which twice.vi is used.
            this.Write(this.EngineFile("Cfg/SearchDirectories.txt"), $"user\t{first}\nuser\t{second}\n");
            string sequenceFile = this.SequenceFile("find.seq", "<Main>" + Step("Twice", "twice.vi") + Step("Packed", "pack.lvlibp\\gone.vi") + "</Main>");

            this.Start().UpdateViCalls(sequenceFile);

            // The ambiguous name is updated, while the path through pack.lvlibp is skipped with
            // the error text.
            Assert.Equal(new[] { "\tupdating step 'Twice'", "\tskipping step 'Packed' (error VI 'pack.lvlibp\\gone.vi' not found.)" }, this.output.Where(x => x.StartsWith("\t")));
            // The parameters come from the copy in the directory listed first.
            Assert.Equal(new[] { "from first" }, Parameters(sequenceFile, "Twice"));
        }
    }
}
