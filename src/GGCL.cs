using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Library3DMM
{
    /// <summary>
    /// GGCL, A.K.A. BodySetMotion, defines available animations/moves of a Body Set.
    /// </summary>
    public class GGCL
    {
        readonly _3DMMChunk baseChunk;
        public uint FrameCount
        {
            get { return BitConverter.ToUInt32(baseChunk.Source as byte[], 0x04); }
            set { Buffer.BlockCopy(BitConverter.GetBytes(value), 0, baseChunk.Source as byte[], 0x04, 0x04); }
        }
        /// <summary>
        /// This is the same relative field as in GGCM: a stored 0x10 reads as 0x24.
        /// </summary>
        public uint? offsetDirectory
        {
            // Points to start of FrameData table
            // From 0x08 in common GGCL, then add 0x14
            get { return BitConverter.ToUInt32(baseChunk.Source as byte[], 0x08) + 0x14; }
            set { Buffer.BlockCopy(BitConverter.GetBytes((uint)(value - 0x14)), 0, baseChunk.Source as byte[], 0x08, 0x04); }
        }
        public IList<FrameData> Frames { get; }

        private GGCL(_3DMMChunk chunk)
        {
            baseChunk = chunk;
            if (_3DMMHelper.IsCompressed(chunk.Source)) baseChunk =
                   new _3DMMFake(chunk)
                   { Source = _3DMMHelper.DecompressSource(chunk.Source) };
            Frames = new List<FrameData>();

            #region Read bytes
            using (MemoryStream ms = new MemoryStream(baseChunk.Source as byte[]))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                if (offsetDirectory == null) { throw new FormatException(); }
                // Go to start of frames table
                ms.Seek(offsetDirectory.Value, SeekOrigin.Begin);

                // Each table entry is 8 bytes. After one is read, the frame body is parsed and the
                // stream returns to prevPos, so the next entry is read in order.
                for (int frameIndex = 0; frameIndex < FrameCount; frameIndex++)
                {
                    Frames.Add(new FrameData()
                        {
                            Offset   = reader.ReadUInt32(),
                            Length   = reader.ReadUInt32()
                        });

                    long prevPos = ms.Position;
                    ms.Seek(Frames[frameIndex].Offset + 0x14, SeekOrigin.Begin);

                    reader.ReadUInt32(); // Unknown, all zeroes excepting in certain bundles
                    Frames[frameIndex].MovementUnits = reader.ReadInt32();

                    // Length counts from the body start, including the 8 bytes just read. So
                    // Length 0x18 leaves 16 bytes, which is four 4-byte pairs. A Length under 8
                    // gives no pairs.
                    while (ms.Position < Frames[frameIndex].Offset +
                        Frames[frameIndex].Length + 0x14)
                    {
                        // The two reads stay together so both lists keep the same length and index
                        // i in each refers to the same body part.
                        Frames[frameIndex].BMDLRefIDs     .Add(reader.ReadUInt16());
                        Frames[frameIndex].GLXFEntryRefIDs.Add(reader.ReadUInt16());
                    }

                    ms.Seek(prevPos, SeekOrigin.Begin);
                }
            }
            #endregion
        }

        public static explicit operator GGCL(_3DMMChunk input)
        { return new GGCL(input); }
    }

    /// <summary>
    /// Frames are standard animations a Body Set can do.
    /// Each frame holds one pair of reference IDs per body part.
    /// </summary>
    public class FrameData
    {
        public uint Offset { get; set; }
        public uint Length { get; set; }
        public int MovementUnits { get; set; }
        /// <summary>
        /// Read in pairs with GLXFEntryRefIDs, one pair per body part;
        /// GLXFEntryRefIDs index the matrices held in GLXF, which GLPI combines.
        /// </summary>
        public IList<ushort> BMDLRefIDs { get; }
        public IList<ushort> GLXFEntryRefIDs { get; }
        public FrameData()
        {
            BMDLRefIDs      = new List<ushort>();
            GLXFEntryRefIDs = new List<ushort>();
        }
    }
}
