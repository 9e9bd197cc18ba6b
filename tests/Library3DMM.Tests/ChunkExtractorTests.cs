/*
 * Checks two helpers behind chunk extraction: the list of chunk types offered for extraction, and
 * how an output folder path is classified.
 */
using System.IO;
using Xunit;

namespace Library3DMM.Tests
{
    public class ChunkExtractorTests
    {
        [Fact]
        public void ChunkTypesAreListedOnceAfterEverything()
        {
            var methods = new ChunkExtractorMethods();
            // The extra SCEN 5 repeats a type Movie() already has, so SCEN must still appear once;
            // the expected types run alphabetically, not in file order (MVIE, SCEN, ACTR, PATH).
            _3DMMFile file = ChunkFileTests.Movie().Add("SCEN", 5).Scan();

            Assert.Equal(new[] { "[EVERYTHING]", "ACTR", "MVIE", "PATH", "SCEN" }, methods.GetDistinctChunkTypes(file));
            Assert.Null(methods.GetDistinctChunkTypes(null));
        }

        [Fact]
        public void OutputFolderIsValidated()
        {
            var methods = new ChunkExtractorMethods();
            string existing = Path.GetTempPath();

            Assert.Equal(ValidateFilePathValues.Empty, methods.ValidateFilePath(" "));
            Assert.Equal(ValidateFilePathValues.Invalid, methods.ValidateFilePath("out\0put"));
            Assert.Equal(ValidateFilePathValues.Valid, methods.ValidateFilePath(Path.Combine(existing, Path.GetRandomFileName())));
            Assert.Equal(ValidateFilePathValues.ValidExists, methods.ValidateFilePath(existing));
        }
    }
}
