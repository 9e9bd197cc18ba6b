using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace Library3DMM
{
    /// <summary>
    /// Chunk lookups and the readers that turn chunk data into palettes, images and meshes.
    /// Every reader unpacks KCDC/KCD2 data first, since callers hand over chunk data as stored.
    /// WPF types stay out of static fields, so the WPF-free members also run where WPF cannot load.
    /// </summary>
    public static class _3DMMHelper
    {
        #region Chunk lookups
        /// <summary>
        /// Follows the first chunk that references this one until a chunk that nothing references,
        /// or, in a reference cycle, until it comes back to a chunk it has already passed.
        /// </summary>
        public static _3DMMChunk GetMainContainer(_3DMMChunk chunk)
        {
            if (chunk == null) return null;
            IList<_3DMMChunk> parents = chunk.ReferencedBy;
            var passed = new HashSet<_3DMMChunk>();
            while (parents.Count != 0 && passed.Add(chunk))
            {
                chunk = parents[0];
                parents = chunk.ReferencedBy;
            }
            return chunk;
        }

        /// <summary>
        /// Like _3DMMFile.UnfakeQuad, but searches from index <paramref name="skip"/> to the end
        /// and then from the start, so a reference resolves to the copy nearest after its owner.
        /// </summary>
        public static _3DMMChunk UnfakeSkip(_3DMMFake fake, int skip)
        {
            IList<_3DMMChunk> chunks = fake.File.Chunks;
            skip = Math.Max(skip, 0);
            return chunks.Skip(skip).Concat(chunks.Take(skip))
                .First(chunk => chunk.ID == fake.ID && chunk.Type.SequenceEqual(fake.Type));
        }
        #endregion

        #region Compression
        public static bool IsCompressed(IList<byte> source)
        {
            string tag = new string(source.Take(4).Select(b => (char)b).ToArray());
            return tag == "KCDC" || tag == "KCD2";
        }

        /// <summary>
        /// Unpacks KCDC or KCD2 data; data without either header comes back unchanged.
        /// </summary>
        public static byte[] DecompressSource(IList<byte> source)
        {
            byte[] data = source.ToArray();
            if (!IsCompressed(data)) return data;

            bool kcd2 = data[3] == '2';
            int size = data[4] << 24 | data[5] << 16 | data[6] << 8 | data[7];
            List<byte> output = new List<byte>(size);
            int bitPos = 9 * 8; // The bit stream starts at byte 9, least significant bit first.

            int Read(int count)
            {
                int value = 0;
                for (int i = 0; i < count; i++, bitPos++)
                    value |= ((data[bitPos >> 3] >> (bitPos & 7)) & 1) << i;
                return value;
            }
            // Count of 1 bits c, a 0 bit, then c bits v: 2^c + v. Twelve 1 bits mark the end (-1).
            int ReadLength()
            {
                int c = 0;
                while (Read(1) == 1)
                    if (++c == 12) return -1;
                return (1 << c) + Read(c);
            }
            // Copies a match after its 1 bit (KCD2 has read its length before, KCDC reads it after the
            // distance); false at the KCDC end marker.
            bool CopyMatch(int length)
            {
                int distance;
                bool far = false;
                if (Read(1) == 0) distance = Read(6) + 1;
                else if (Read(1) == 0) distance = Read(9) + 0x41;
                else if (Read(1) == 0) distance = Read(12) + 0x241;
                else
                {
                    far = true;
                    distance = Read(20);
                    if (distance == 0xFFFFF && !kcd2) return false;
                    distance += 0x1241;
                }
                if (!kcd2) length = ReadLength();
                if (distance > output.Count) throw new FormatException("Match distance before the start of the data.");
                for (int i = length + (far ? 2 : 1); i > 0; i--)
                    output.Add(output[output.Count - distance]);
                return true;
            }

            while (true)
            {
                if (!kcd2)
                {
                    if (Read(1) == 0) output.Add((byte)Read(8));
                    else if (!CopyMatch(0)) break;
                    continue;
                }
                int g = ReadLength();
                if (g < 0) break;
                if (Read(1) == 1)
                {
                    CopyMatch(g);
                    continue;
                }
                // Literal run: the bits left in the current byte are the low bits of its last
                // byte, then the other bytes whole, then the last byte's high bits.
                int k = -bitPos & 7;
                int low = Read(k);
                for (int i = 1; i < g; i++) output.Add((byte)Read(8));
                output.Add((byte)(low | Read(8 - k) << k));
            }

            if (output.Count != size) throw new FormatException("Unpacked data does not have the declared size.");
            return output.ToArray();
        }
        #endregion

        #region Palettes and images
        /// <summary>
        /// 3D Movie Maker's studio palette is not part of content files, so index i is grey (i, i, i).
        /// </summary>
        private static Color[] DefaultPalette()
        {
            return Enumerable.Range(0, 256).Select(i => Color.FromRgb((byte)i, (byte)i, (byte)i)).ToArray();
        }

        /// <summary>
        /// The default palette with a background's GLCR laid over it from the index in byte 4 of
        /// the BKGD, else with the file's first GLCR laid over it from 0; null when neither exists.
        /// </summary>
        public static Color[] FindPaletteForChunk(_3DMMChunk chunk)
        {
            _3DMMChunk main = GetMainContainer(chunk);
            _3DMMFake bkgdGLCR = main.TypeAsString == "BKGD" ? main.References.FirstOrDefault(r => r.TypeAsString == "GLCR") : null;
            _3DMMChunk glcr;
            int start = 0;
            if (bkgdGLCR != null)
            {
                glcr = UnfakeSkip(bkgdGLCR, main.File.Chunks.IndexOf(main));
                start = DecompressSource(main.Source)[4];
            }
            else
            {
                glcr = chunk.File.Chunks.FirstOrDefault(c => c.TypeAsString == "GLCR");
                if (glcr == null) return null;
            }

            // GL of Blue, Green, Red, 0 entries: bo, osk, entry size, count, entries from 0x0C.
            byte[] data = DecompressSource(glcr.Source);
            Color[] palette = DefaultPalette();
            int count = BitConverter.ToInt32(data, 8);
            for (int i = 0; i < count && start + i < palette.Length; i++)
            {
                int o = 0x0C + 4 * i;
                palette[start + i] = Color.FromRgb(data[o + 2], data[o + 1], data[o]);
            }
            return palette;
        }

        /// <summary>
        /// MBMP/THUM bitmap. Pixels that no run covers are transparent, or palette index 0 (the
        /// key colour) when <paramref name="transparent"/> is false; a mask draws with its fill index.
        /// </summary>
        public static BitmapSource MBMPtoImage(IList<byte> source, bool transparent = true, Color[] palette = null)
        {
            byte[] data = DecompressSource(source);
            palette = palette ?? DefaultPalette();
            bool mask = data[4] != 0;
            int width = BitConverter.ToInt32(data, 16) - BitConverter.ToInt32(data, 8);
            int height = BitConverter.ToInt32(data, 20) - BitConverter.ToInt32(data, 12);

            byte[] pixels = new byte[width * height * 4];
            void SetPixel(int index, Color color)
            {
                pixels[index * 4] = color.B;
                pixels[index * 4 + 1] = color.G;
                pixels[index * 4 + 2] = color.R;
                pixels[index * 4 + 3] = 255;
            }
            if (!transparent)
                for (int i = 0; i < width * height; i++) SetPixel(i, palette[0]);

            // One int16 length per row, then the rows top-down, each pairs of transparent count,
            // opaque count and (not for masks) that many palette indices.
            int pos = 28 + 2 * height;
            for (int y = 0; y < height; y++)
            {
                int end = pos + BitConverter.ToInt16(data, 28 + 2 * y);
                int x = 0;
                while (pos < end)
                {
                    x += data[pos++];
                    for (int n = data[pos++]; n > 0; n--)
                        SetPixel(y * width + x++, palette[mask ? data[5] : data[pos++]]);
                }
            }
            return BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
        }

        /// <summary>
        /// TMAP texture in the default palette. Rows are stored bottom-up: with
        /// <paramref name="texture"/> they stay in stored order, as model UVs address them;
        /// without it they are reversed so the picture stands upright.
        /// </summary>
        public static BitmapSource TMAPtoImage(IList<byte> source, bool texture = true)
        {
            byte[] data = DecompressSource(source);
            int rowBytes = BitConverter.ToInt16(data, 4);
            int width = BitConverter.ToUInt16(data, 12);
            int height = BitConverter.ToUInt16(data, 14);
            byte[] pixels = new byte[rowBytes * height];
            for (int row = 0; row < height; row++)
                Buffer.BlockCopy(data, 20 + rowBytes * (texture ? row : height - 1 - row), pixels, rowBytes * row, rowBytes);
            return BitmapSource.Create(width, height, 96, 96, PixelFormats.Indexed8, new BitmapPalette(DefaultPalette()), pixels, rowBytes);
        }

        /// <summary>
        /// ZBMP depth map as grey: <paramref name="near"/> and below white, falling linearly to
        /// black at 32767; 0xFFFF (empty) is transparent.
        /// </summary>
        public static BitmapSource ZBMPtoImage(IList<byte> source, double near)
        {
            byte[] data = DecompressSource(source);
            int width = BitConverter.ToInt16(data, 8);
            int height = BitConverter.ToInt16(data, 10);
            byte[] pixels = new byte[width * height * 4];
            for (int i = 0; i < width * height; i++)
            {
                ushort depth = BitConverter.ToUInt16(data, 12 + 2 * i);
                if (depth == 0xFFFF) continue;
                double shade = Math.Max(0, Math.Min(1, (32767 - depth) / (32767 - near)));
                pixels[i * 4] = pixels[i * 4 + 1] = pixels[i * 4 + 2] = (byte)(255 * shade);
                pixels[i * 4 + 3] = 255;
            }
            return BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
        }
        #endregion

        #region Models and materials
        private static double Fixed(int raw) { return raw / 65536.0; }

        /// <summary>
        /// BMDL vertices (positions and UVs, 16.16) and faces. With <paramref name="scale"/>
        /// positions are divided by 2.5, as GLPI.GetTransformation divides translations.
        /// </summary>
        public static MeshGeometry3D BMDLtoMesh(IList<byte> source, bool scale = true)
        {
            byte[] data = DecompressSource(source);
            int vertexCount = BitConverter.ToUInt16(data, 4);
            int faceCount = BitConverter.ToUInt16(data, 6);
            double factor = scale ? 2.5 : 1;
            double At(int offset) => Fixed(BitConverter.ToInt32(data, offset));
            MeshGeometry3D mesh = new MeshGeometry3D();
            for (int i = 0; i < vertexCount; i++)
            {
                int o = 0x30 + 32 * i;
                mesh.Positions.Add(new Point3D(At(o) / factor, At(o + 4) / factor, At(o + 8) / factor));
                mesh.TextureCoordinates.Add(new Point(At(o + 12), At(o + 16)));
            }
            for (int i = 0; i < faceCount; i++)
            {
                int o = 0x30 + 32 * (vertexCount + i);
                for (int v = 0; v < 3; v++) mesh.TriangleIndices.Add(BitConverter.ToUInt16(data, o + 2 * v));
            }
            return mesh;
        }

        /// <summary>
        /// Wavefront OBJ lines: v per position, vt per texture coordinate, f a/a b/b c/c per triangle.
        /// </summary>
        public static string[] MeshToOBJ(MeshGeometry3D mesh)
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            IEnumerable<string> faces = Enumerable.Range(0, mesh.TriangleIndices.Count / 3).Select(i =>
                string.Format(c, "f {0}/{0} {1}/{1} {2}/{2}", mesh.TriangleIndices[3 * i] + 1,
                    mesh.TriangleIndices[3 * i + 1] + 1, mesh.TriangleIndices[3 * i + 2] + 1));
            return mesh.Positions.Select(p => string.Format(c, "v {0} {1} {2}", p.X, p.Y, p.Z))
                .Concat(mesh.TextureCoordinates.Select(t => string.Format(c, "vt {0} {1}", t.X, t.Y)))
                .Concat(faces).ToArray();
        }

        /// <summary>
        /// The six 16.16 fields of a TXXF (m00 m01 m10 m11 m20 m21), as stored, under the names of
        /// WPF's Matrix.
        /// </summary>
        public static Dictionary<string, uint> TXXF(IList<byte> source)
        {
            byte[] data = DecompressSource(source);
            string[] keys = { "M11", "M12", "M21", "M22", "OffsetX", "OffsetY" };
            return Enumerable.Range(0, keys.Length).ToDictionary(i => keys[i], i => BitConverter.ToUInt32(data, 4 + 4 * i));
        }

        /// <summary>
        /// Moves each texture coordinate of the mesh by the TXXF matrix.
        /// </summary>
        public static MeshGeometry3D TXXFMesh(MeshGeometry3D mesh, Dictionary<string, uint> txxf)
        {
            Matrix matrix = new Matrix(Fixed((int)txxf["M11"]), Fixed((int)txxf["M12"]), Fixed((int)txxf["M21"]),
                Fixed((int)txxf["M22"]), Fixed((int)txxf["OffsetX"]), Fixed((int)txxf["OffsetY"]));
            Point[] coordinates = mesh.TextureCoordinates.ToArray();
            matrix.Transform(coordinates);
            mesh.TextureCoordinates = new PointCollection(coordinates);
            return mesh;
        }

        /// <summary>
        /// A material's shades, default palette entries indexBase to indexBase + indexRange;
        /// null when the data is shorter than a material.
        /// </summary>
        public static Color[] MTRLtoColors(IList<byte> source)
        {
            byte[] data = DecompressSource(source);
            if (data.Length < 20) return null;
            return DefaultPalette().Skip(data[14]).Take(data[15] + 1).ToArray();
        }
        #endregion
    }
}
