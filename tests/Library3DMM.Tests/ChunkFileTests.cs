/*
 * Checks that chunk files built in memory scan into the expected chunks, names, references, data
 * and referenced-by counts, that scanning returns null when a header or index field is damaged,
 * and that saving and scanning again keeps everything the first scan read.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Library3DMM.Tests
{
    public class ChunkFileTests
    {
        /// <summary>
        /// MVIE 0 refers to SCEN 1 and ACTR 2, which both refer to PATH 2, so PATH 2 has two
        /// referrers and only MVIE has none.
        /// </summary>
        internal static ChunkFileBuilder Movie() => new ChunkFileBuilder()
            .Add("MVIE", 0, "Jog", ("SCEN", 1, 0), ("ACTR", 2, 1))
            .Add("SCEN", 1, "Street", ("PATH", 2, 0))
            .Add("ACTR", 2, "Jogger", ("PATH", 2, 0))
            .Add("PATH", 2);

        [Fact]
        public void ScanReadsChunksNamesReferencesAndData()
        {
            _3DMMFile file = Movie().Scan();

            Assert.Equal(new[] { "MVIE - 0 (Jog)", "SCEN - 1 (Street)", "ACTR - 2 (Jogger)", "PATH - 2" },
                file.Chunks.Select(c => c.ToString()));
            Assert.Equal(new[] { "SCEN - 1 : 0", "ACTR - 2 : 1" }, file.Chunks[0].References.Select(r => r.ToString()));
            Assert.Equal(new byte[] { 1, 0, 3, 3, 2 }, file.Chunks[2].Source);
            Assert.Equal(2, file.Chunks[3].ReferencedByCount);
            Assert.Equal("MVIE", Assert.Single(file.MainChunks).TypeAsString);
        }

        [Fact]
        public void ScanRejectsMalformedFiles()
        {
            var builder = new ChunkFileBuilder().Add("PATH", 2);
            // The index header is 20 bytes, so entry is where the only chunk's entry starts; with
            // no name or references that entry is 20 bytes, so entry + 20 is its offset/length
            // pair.
            int index = builder.IndexOffset, entry = index + 20;
            _3DMMFile Patched(int offset, params byte[] bytes)
            {
                // Each call builds a fresh file, so patches never add up across asserts.
                byte[] file = builder.Build();
                bytes.CopyTo(file, offset);
                return ChunkFileBuilder.Scan(file);
            }

            // Writing the C that is already there changes nothing, showing that the unpatched file
            // scans.
            Assert.NotNull(Patched(0, (byte)'C'));
            Assert.Null(Patched(0, (byte)'X'));                 // no "CHN2"
            Assert.Null(Patched(index + 12, 0));                // not 0xFFFFFFFF
            Assert.Null(Patched(index + 16, 21));               // not 20
            Assert.Null(Patched(index + 4, 0, 1));              // 256 index pairs past the end
            Assert.Null(Patched(entry + 20, 0xFF, 0xFF));       // entry past the end
            Assert.Null(Patched(entry + 13, 0xFF, 0xFF, 0x7F)); // section past the end
            Assert.Null(Patched(entry + 16, 1));                // a reference the entry has no room for
        }

        [Fact]
        public void SaveWritesWhatScanReadsBack()
        {
            _3DMMFile file = Movie().Scan();
            // PATH 2 has no name in Movie(); giving it one stored as UTF-16 checks that Save
            // writes the name so that Scan reads back Route.
            file.Chunks[3].String = "Route";
            file.Chunks[3].StringEncoding = System.Text.Encoding.Unicode;
            string path = Path.GetTempFileName();
            try
            {
                _3DMMFile.Save(path, file);
                _3DMMFile back = _3DMMFile.Scan(path);

                Assert.Equal(file.Chunks.Select(c => c.ToString()), back.Chunks.Select(c => c.ToString()));
                Assert.Equal(file.Chunks.Select(c => string.Join(",", c.References)), back.Chunks.Select(c => string.Join(",", c.References)));
                Assert.Equal(file.Chunks.Select(c => c.Source), back.Chunks.Select(c => c.Source));
                Assert.Equal(file.Chunks.Select(c => c.ReferencedByCount), back.Chunks.Select(c => c.ReferencedByCount));
            }
            finally { File.Delete(path); }
        }
    }
}
