using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows.Media.Media3D;

namespace Library3DMM
{
    /// <summary>
    /// The final chunk type directly responsible for position motion in animations.
    /// Each body part entry names its parent part; following ParentPartFromIndex[index]
    /// walks the tree until it hits -1 (end of tree).
    /// </summary>
    public class GLPI
    {
        readonly _3DMMChunk baseChunk;
        public uint ByteCountPerPart
        {
            get { return BitConverter.ToUInt32(baseChunk.Source as byte[], 0x04); }
            set { Buffer.BlockCopy(BitConverter.GetBytes(value), 0, baseChunk.Source as byte[], 0x04, 0x04); }
        }
        public uint PartCount
        {
            get { return BitConverter.ToUInt32(baseChunk.Source as byte[], 0x08); }
            set { Buffer.BlockCopy(BitConverter.GetBytes(value), 0, baseChunk.Source as byte[], 0x08, 0x04); }
        }
        public IList<short> ParentPartFromIndex { get; }
        private GLPI(_3DMMChunk chunk)
        {
            baseChunk = chunk;

// Decompression conversion block
            if (_3DMMHelper.IsCompressed(chunk.Source))
            { baseChunk = new _3DMMFake(chunk) { Source = _3DMMHelper.DecompressSource(chunk.Source) }; }
            ParentPartFromIndex = new List<short>();

            #region Read bytes
            using (MemoryStream ms = new MemoryStream(baseChunk.Source as byte[]))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                // Parent entries are read as Int16, so any other stored size is rejected rather
                // than misread.
                if (ByteCountPerPart != sizeof(short)) throw new FormatException();

                ms.Seek(0x0C, SeekOrigin.Begin); // Go to start of parent index section
                for (int partIndex = 0; partIndex < PartCount; partIndex++)
                { ParentPartFromIndex.Add(reader.ReadInt16()); }
            }
            #endregion
        }

        /// <summary>
        /// Combines the matrices of a body part and all of its parents for a given frame.
        /// </summary>
        /// <param name="partindex">Index of body part</param>
        /// <param name="frame">Number of frame</param>
        /// <param name="glxf">Data source of chunk type</param>
        /// <param name="ggcl">Data source of chunk type</param>
        /// <returns>The matrix to move its body part in a paticular way, as calculated from these chunk types</returns>
        public MatrixTransform3D GetTransformation(int partindex, int frame, GLXF glxf, GGCL ggcl)
        {
            // Matrix3D is a struct, so calc_matrix is a copy, and appending to it leaves
            // glxf.Matrices unchanged.
            Matrix3D calc_matrix = glxf.Matrices[ggcl.Frames[frame].GLXFEntryRefIDs[partindex]];

            // Append the matrix of each parent part in turn until the root of the tree is reached.
            // A chain longer than the number of parts can only come from a loop in the tree.
            int i = partindex;
            int steps = 0;
            while (i >= 0)
            {
                short p = ParentPartFromIndex[i];
                if (p < 0) { break; }
                // The counter moves only on a real parent step. A chain of up to Count parents
                // passes, and any loop throws instead of spinning forever.
                if (++steps > ParentPartFromIndex.Count) { throw new FormatException(); }
                // Append multiplies on the right, so the part's own transform applies first and
                // each ancestor's after it.
                calc_matrix.Append(glxf.Matrices[ggcl.Frames[frame].GLXFEntryRefIDs[p]]);
                i = p;
            }

// NOTE: The translation is scaled down by 2.5.
            calc_matrix.OffsetX /= 2.5;
            calc_matrix.OffsetY /= 2.5;
            calc_matrix.OffsetZ /= 2.5;
            // The offsets were scaled once on the combined matrix, not per part, so a final
            // OffsetX of 5 becomes 2; the 3x3 part is not scaled.
            return new MatrixTransform3D(calc_matrix);
        }

        public static explicit operator GLPI(_3DMMChunk input)
        { return new GLPI(input); }
    }
}
