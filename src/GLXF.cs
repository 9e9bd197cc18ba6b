/*
 * Parses a chunk that holds a list of 3D transforms, decompressing it first when needed. The
 * header gives the bytes per matrix at 0x04, which must be 48, and the count at 0x08. From 0x0C,
 * each matrix is read as twelve 16.16 fixed-point integers that fill the 3x3 part row by row and
 * then the translation. GLPI.GetTransformation picks entries from Matrices by the GLXFEntryRefIDs
 * of a GGCL frame.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Windows.Media.Media3D;

namespace Library3DMM
{
    /// <summary>
    /// GLXF has the rest of the stuff needed to calculate the matrix of a model.
    /// </summary>
    public class GLXF
    {
        readonly _3DMMChunk baseChunk;
        public uint ByteCountPerMatrix
        {
            // The header is read straight from the byte array. On a compressed chunk this is the
            // decompressed copy, so the setters change that copy, not the chunk's own bytes.
            get { return BitConverter.ToUInt32(baseChunk.Source as byte[], 0x04); }
            set { Buffer.BlockCopy(BitConverter.GetBytes(value), 0, baseChunk.Source as byte[], 0x04, 0x04); }
        }
        public uint MatrixCount
        {
            get { return BitConverter.ToUInt32(baseChunk.Source as byte[], 0x08); }
            set { Buffer.BlockCopy(BitConverter.GetBytes(value), 0, baseChunk.Source as byte[], 0x08, 0x04); }
        }
        public IList<Matrix3D> Matrices { get; }
        private GLXF(_3DMMChunk chunk)
        {
            baseChunk = chunk;

// Decompression conversion block
            if (_3DMMHelper.IsCompressed(chunk.Source))
            { baseChunk =  new _3DMMFake(chunk) { Source = _3DMMHelper.DecompressSource(chunk.Source) }; }
            Matrices = new List<Matrix3D>();

            // Divisor for 16.16 fixed point. For example, a raw value of 98304 gives 98304 / 65536
            // = 1.5.
            float floatify = 0x010000;
            #region Reads bytes
            using (MemoryStream ms = new MemoryStream(baseChunk.Source as byte[]))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                // Twelve four-byte values make 48 bytes. Any other size throws before any matrix
                // is read.
                if (ByteCountPerMatrix != 12 * sizeof(int)) { throw new FormatException(); }
                ms.Seek(0x0C, SeekOrigin.Begin); // Go to start of matrices section
                for (int matrixIndex = 0; matrixIndex < MatrixCount; matrixIndex++)
                {
// NOTE: Float Conversion.
                    List<double> values = new List<double>();
                    for (int index = 0; index < 12; index++)
                    { values.Add(reader.ReadInt32() / floatify); }
                    Matrix3D matrix = new Matrix3D();
                    // The identity sets the fourth column to 0, 0, 0, 1. The file does not store
                    // that column.
                    matrix.SetIdentity();
                    matrix.M11 = values[00];
                    matrix.M12 = values[01];
                    matrix.M13 = values[02];
                    matrix.M21 = values[03];
                    matrix.M22 = values[04];
                    matrix.M23 = values[05];
                    matrix.M31 = values[06];
                    matrix.M32 = values[07];
                    matrix.M33 = values[08];
                    matrix.OffsetX = values[09];
                    matrix.OffsetY = values[10];
                    matrix.OffsetZ = values[11];
                    this.Matrices.Add(matrix);
                }
            }
            #endregion
        }

        public static explicit operator GLXF(_3DMMChunk input)
        { return new GLXF(input); }
    }
}
