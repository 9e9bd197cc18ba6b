/*
 * Checks the group chunk parsers, GGCL frames and GGCM costume sections, on GG data built in
 * place, that a parser unpacks KCDC data before reading it, and that TXXF keeps its six raw fields
 * under matrix names.
 */
using System;
using System.Linq;
using Xunit;

namespace Library3DMM.Tests
{
    public class ChunkParserTests
    {
        static byte[] Words(params int[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();

        /// <summary>A GG chunk: header, data area, then an offset/length pair per entry.</summary>
        static _3DMMChunk GG(params byte[][] entries)
        {
            int dataSize = entries.Sum(e => e.Length);
            // Each entry's pair is its offset within the data area (the sum of earlier lengths)
            // and its length; entries of 12 and 8 bytes give 0, 12, 12, 8.
            var pairs = entries.Select((e, i) => new[] { entries.Take(i).Sum(p => p.Length), e.Length }).SelectMany(p => p).ToArray();
            // Header words: 0x03030001, entry count, data size, -1 and 0, 20 bytes before the
            // entries.
            byte[] data = Words(0x03030001, entries.Length, dataSize, -1, 0).Concat(entries.SelectMany(e => e)).Concat(Words(pairs)).ToArray();
            return new _3DMMFake { Source = data };
        }

        [Fact]
        public void GroupChunksReadFramesAndCostumes()
        {
            // After two ints the frame bytes are ushort pairs: FF FF 02 00 03 00 03 00 reads as
            // (0xFFFF, 2) and (3, 3), giving BMDL IDs {0xFFFF, 3} and GLXF entry IDs {2, 3}.
            GGCL ggcl = (GGCL)GG(Words(0, 0x10000).Concat(new byte[] { 0xFF, 0xFF, 0, 0, 3, 0, 1, 0 }).ToArray(),
                                 Words(0, 0x20000).Concat(new byte[] { 0xFF, 0xFF, 2, 0, 3, 0, 3, 0 }).ToArray());
            Assert.Equal(2u, ggcl.FrameCount);
            Assert.Equal(0x20000, ggcl.Frames[1].MovementUnits);
            Assert.Equal(new ushort[] { 0xFFFF, 3 }, ggcl.Frames[1].BMDLRefIDs);
            Assert.Equal(new ushort[] { 2, 3 }, ggcl.Frames[1].GLXFEntryRefIDs);

            GGCM ggcm = (GGCM)GG(Words(2, 10, 11), Words(1, 20));
            Assert.Equal(new uint[] { 10, 11 }, ggcm.CostumeSections[0].CMTLRefIDs);
            Assert.Equal(new uint[] { 20 }, ggcm.CostumeSections[1].CMTLRefIDs);
        }

        [Fact]
        public void ParsersUnpackPackedData()
        {
            var packer = new CompressionTests.Packer();
            foreach (byte b in Words(0x03030001, 2, 3).Concat(new byte[] { 0, 0, 1, 0, 1, 0 })) packer.KCDCLiteral(b);
            // A 1 bit, distance class 111 and distance 0xFFFFF make the KCDC end marker.
            packer.Put(1, 1).Put(7, 3).Put(0xFFFFF, 20);

            GLBS glbs = (GLBS)new _3DMMFake { Source = packer.Packed("KCDC", packer.Expected.Count) };

            Assert.Equal(new ushort[] { 0, 1, 1 }, glbs.BodyPartEntries);
        }

        [Fact]
        public void TXXFFieldsAreKeyedAsAMatrix()
        {
            var txxf = _3DMMHelper.TXXF(Words(0x03030001, 0x10000, 2, 3, -0x10000, 5, 0x8000));

            Assert.Equal(new[] { "M11", "M12", "M21", "M22", "OffsetX", "OffsetY" }, txxf.Keys);
            // -0x10000 comes back as 0xFFFF0000: the fields stay raw unsigned words.
            Assert.Equal(new uint[] { 0x10000, 2, 3, 0xFFFF0000, 5, 0x8000 }, txxf.Values);
        }
    }
}
