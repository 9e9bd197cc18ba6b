using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Library3DMM
{
    /// <summary>
    /// GGCM, A.K.A. BodySetCostume, is one of the related chunk types which define a Body Set entity.
    /// It holds a table of costume sections, each of which lists the CMTLs used by that costume.
    /// </summary>
    public class GGCM
    {
        readonly _3DMMChunk baseChunk;
        public uint CostumeCount
        {
            get { return BitConverter.ToUInt32(baseChunk.Source as byte[], 0x04); }
            set { Buffer.BlockCopy(BitConverter.GetBytes(value), 0, baseChunk.Source as byte[], 0x04, 0x04); }
        }
        /// <summary>
        /// The stored field is relative to 0x14, so a stored 0x10 reads as 0x24; the setter
        /// subtracts the same 0x14 so the value survives a round trip.
        /// </summary>
        public uint? offsetDirectory
        {
            // Points to start of CostumeSection table
            // From 0x08 in common GGCM, then add 0x14
            get { return BitConverter.ToUInt32(baseChunk.Source as byte[], 0x08) + 0x14; }
            set { Buffer.BlockCopy(BitConverter.GetBytes((uint)(value - 0x14)), 0, baseChunk.Source as byte[], 0x08, 0x04); }
        }
        public IList<BodySetCostumeSection> CostumeSections { get; }

        /// <summary>
        /// The properties read baseChunk.Source, so baseChunk must be swapped for the decompressed
        /// copy before any of them is read.
        /// </summary>
        private GGCM(_3DMMChunk chunk)
        {
            baseChunk = chunk;

// Decompression conversion block
            if (_3DMMHelper.IsCompressed(chunk.Source))
            { baseChunk = new _3DMMFake(chunk) { Source = _3DMMHelper.DecompressSource(chunk.Source) }; }

            CostumeSections = new List<BodySetCostumeSection>();

            #region Read bytes
            using (MemoryStream ms = new MemoryStream(baseChunk.Source as byte[]))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                if (offsetDirectory == null) { throw new FormatException(); }
                // Go to start of sections table
                ms.Seek(offsetDirectory.Value, SeekOrigin.Begin);
                // The whole table of 8-byte entries is read before any section body, because the
                // seeks below move the stream away from it.
                for (int cIndex = 0; cIndex < CostumeCount; cIndex++)
                {
                    this.CostumeSections.Add(new BodySetCostumeSection
                    {
                        Offset = reader.ReadUInt32(),
                        Length = reader.ReadUInt32()
                    });
                }

                foreach (BodySetCostumeSection section in CostumeSections)
                {
                    // Section offsets share the 0x14 base with the directory; each body starts
                    // with its CMTL count, followed by that many 4-byte IDs.
                    ms.Seek(section.Offset + 0x14, SeekOrigin.Begin);
                    section.CMTLCount = reader.ReadUInt32();

                    for (int idIndex = 0; idIndex < section.CMTLCount; idIndex++)
                    {   section.CMTLRefIDs.Add(reader.ReadUInt32()); }
                }
            }
            #endregion
        }

        public static explicit operator GGCM(_3DMMChunk input)
        { return new GGCM(input); }
    }

    /// <summary>
    /// Each entry in the directory table defines a costume.
    /// </summary>
    public class BodySetCostumeSection
    {
        public uint Offset { get; set; }
        public uint Length { get; set; }
        public uint CMTLCount { get; set; }
        /// <summary>
        /// RefIDs are links to .CMTLs within the .3DM bundle (i.e. a reference ID).
        /// </summary>
        public IList<uint> CMTLRefIDs { get; set; }
        public BodySetCostumeSection()
        { CMTLRefIDs = new List<uint>(); }
    }
}
