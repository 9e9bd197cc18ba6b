using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Library3DMM
{
    /// <summary>
    /// BodySetLayout defines the available body parts to a BMDL.
    /// "Body parts" listed here correspond to indexes of body parts in other chunk types, e.g. GLPI, GGCL & GLXF.
    /// Index numbers of the body parts will be used in later stages.
    /// </summary>
    public class GLBS
    {
        readonly _3DMMChunk baseChunk;
        public uint? Unknown
        {
            get { return BitConverter.ToUInt32(baseChunk.Source as byte[], 0x04); }
            // A null value throws on the cast instead of being written.
            set { Buffer.BlockCopy(BitConverter.GetBytes((uint)value), 0, baseChunk.Source as byte[], 0x04, 0x04); }
        }
        public uint BodyPartCount
        {
            get { return BitConverter.ToUInt32(baseChunk.Source as byte[], 0x08); }
            set { Buffer.BlockCopy(BitConverter.GetBytes(value), 0, baseChunk.Source as byte[], 0x08, 0x04); }
        }
        public IList<ushort> BodyPartEntries { get; }
        private GLBS(_3DMMChunk chunk)
        {
            // The properties read baseChunk, so the decompressed copy must replace it before
            // BodyPartCount is read.
            baseChunk = chunk;

// Decompression conversion block
            if (_3DMMHelper.IsCompressed(chunk.Source))
            { baseChunk = new _3DMMFake(chunk) { Source = _3DMMHelper.DecompressSource(chunk.Source) }; }
            BodyPartEntries = new List<ushort>();

            #region Read bytes
            using (MemoryStream ms = new MemoryStream(baseChunk.Source as byte[]))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                // Entries are 2 bytes each, right after the 12-byte header, so a BodyPartCount of
                // 3 covers 0x0C to 0x11.
                ms.Seek(0x0C, SeekOrigin.Begin); // Go to start of body parts
                for (int index = 0; index < BodyPartCount; index++)
                { BodyPartEntries.Add(reader.ReadUInt16()); }
            }
            #endregion
        }

        public static explicit operator GLBS(_3DMMChunk input)
        { return new GLBS(input); }
    }
}
