/*
 * Checks the reference tree built from a chunk and its search ranking, and how UnfakeSkip and
 * GetMainContainer resolve chunks when a file holds two chunks with the same type and ID.
 */
using System;
using System.Linq;
using Xunit;

namespace Library3DMM.Tests
{
    public class TreeTests
    {
        [Fact]
        public void QuadTreeListsEverythingReachedOnceAndRanksQueries()
        {
            _3DMMFile file = ChunkFileTests.Movie().Scan();
            var tree = new MainWindowPresenterMethods();
            string[] Names(_3DMMChunk chunk, string query) => tree.QuadTree(chunk, query).Select(c => c.ToString()).ToArray();

            // Referenced chunks follow their referrer depth first, so PATH 2 comes right after
            // SCEN and is not listed again under ACTR.
            Assert.Equal(new[] { "MVIE - 0 (Jog)", "SCEN - 1 (Street)", "PATH - 2", "ACTR - 2 (Jogger)" }, Names(file.Chunks[0], ""));
            Assert.Equal(4, Names(file.Chunks[0], "  ").Length);
            Assert.Equal(new[] { "SCEN - 1 (Street)", "PATH - 2" }, Names(file.Chunks[1], null));
            // ACTR 2 matches type and ID; PATH 2 only the ID, so it ranks below; the rest drop out.
            Assert.Equal(new[] { "ACTR - 2 (Jogger)", "PATH - 2" }, Names(file.Chunks[0], "actr 2"));
            Assert.Equal(new[] { "MVIE - 0 (Jog)", "ACTR - 2 (Jogger)" }, Names(file.Chunks[0], "jog"));
            Assert.Null(tree.QuadTree(null, "jog"));

            // ACTR 1 and PATH 2 refer to each other; the tree still lists each once and ends.
            _3DMMFile cycle = new ChunkFileBuilder().Add("ACTR", 1, "", ("PATH", 2, 0)).Add("PATH", 2, "", ("ACTR", 1, 0)).Scan();
            Assert.Equal(new[] { "ACTR - 1", "PATH - 2" }, Names(cycle.Chunks[0], ""));
        }

        [Fact]
        public void ReferencesResolveFromTheOwnerOnwards()
        {
            _3DMMFile file = new ChunkFileBuilder()
                .Add("ACTR", 1, "", ("PATH", 2, 0))
                .Add("PATH", 2, "first")
                .Add("ACTR", 3, "", ("PATH", 2, 0))
                .Add("PATH", 2, "second")
                .Scan();
            // The reference from ACTR 3 at index 2 to PATH 2, which matches both PATH chunks.
            _3DMMFake path = file.Chunks[2].References[0];

            // From index 2 the search meets the second PATH first; skip 4 wraps to the start, and
            // -1 is raised to 0.
            Assert.Equal("second", _3DMMHelper.UnfakeSkip(path, 2).String);
            Assert.Equal("first", _3DMMHelper.UnfakeSkip(path, 4).String);
            Assert.Equal("first", _3DMMHelper.UnfakeSkip(path, -1).String);
            Assert.Throws<InvalidOperationException>(() => _3DMMHelper.UnfakeSkip(new _3DMMFake { File = file, Type = "GLPI".ToCharArray(), ID = 2 }, 0));

            // Both ACTR chunks refer to PATH 2; the walk follows the first referrer, ACTR 1, which
            // nothing references.
            Assert.Same(file.Chunks[0], _3DMMHelper.GetMainContainer(file.Chunks[1]));
            Assert.Same(file.Chunks[2], _3DMMHelper.GetMainContainer(file.Chunks[2]));
            Assert.Null(_3DMMHelper.GetMainContainer(null));
        }
    }
}
