using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.IO;

namespace Library3DMM {
    /// <summary>
    /// In-memory form of one chunk container file. Instances are only made by Scan, and Save writes
    /// them back in the same layout.
    /// </summary>
    public class _3DMMFile {

        /// <summary>
        ///     Char array of the file format id. Should always contain 'CHN2'.
        ///     文件格式 ID 的 Char 数组。时刻应包含 'CHN2'。
        /// </summary>
        public char[] Id { get; set; }

        /// <summary>
        ///     short array of the file format version. [0] is the major version and [1] is the minor version.
        ///     文件格式版本的 Short 数组。[0] 是主要版本，[1] 是次要版本。
        /// </summary>
        public ushort[] Version { get; set; }

        /// <summary>
        ///     Marker ID of the file.
        ///     文件的标记 ID。
        /// </summary>
        public uint Marker { get; set; }

        /// <summary>
        ///     File length from offset zero.
        ///     从零偏移量开始的文件长度。
        /// </summary>
        public uint FileLength { get; set; }

        /// <summary>
        ///     File offset of the index.
        ///     索引的文件偏移量。
        /// </summary>
        public uint IndexOffset { get; set; }

        /// <summary>
        ///     Length of the index.
        ///     索引的长度。
        /// </summary>
        public uint IndexLength { get; set; }

        /// <summary>
        ///     Marker ID of the index.
        ///     索引的标记 ID。
        /// </summary>
        public uint IndexMarker { get; set; }

        /// <summary>
        ///     Number of "quads" in the file.
        ///     文件中“Quads”的数量。
        /// </summary>
        public uint QuadCount { get; set; }

        /// <summary>
        ///     Length of the Quad section.
        ///     Quad 部分的长度。
        /// </summary>
        public uint QuadsLength { get; set; }

        /// <summary>
        ///     Array of "Quads". Each one is a chunk.
        ///     “Quads” 数组。每一个都是一个块。
        /// </summary>
        public IList<_3DMMChunk> Chunks { get; set; }

        /// <summary>
        ///     All of the "Quads" chunks in the file that have no references.
        ///     文件中没有引用的所有“Quads”块。
        /// </summary>
        public IList<_3DMMChunk> MainChunks { get { return new ObservableCollection<_3DMMChunk>(Chunks.Where(a => a.ReferencedByCount == 0)); } }

        /// <summary>
        ///     File name of the source 3DMM file.
        ///     源 3DMM 文件的文件名。
        /// </summary>
        public string Filename { get; set; }

        /// <summary>
        ///     Private constructor. Use _3DMMFile.Scan(string filename) to create an instance of this class.
        /// </summary>
        private _3DMMFile() { }

        /// <summary>
        ///     Reads a 3DMM file from specified file path.
        ///     从指定的文件路径中读取 3DMM 文件。
        /// </summary>
        /// <param name="filename">The file to scan.<br/>要扫描的文件。</param>
        /// <returns>Filled _3DMMFile data structure.<br/>已填充 __3DMMFile 数据结构。</returns>
        public static _3DMMFile Scan(string filename) {
            _3DMMFile scanned = new _3DMMFile();
            scanned.Filename = Path.GetFileName(filename);
            using (FileStream fs = File.OpenRead(filename))
            using (BinaryReader b = new BinaryReader(fs)) {
                // Read 3dmm header info, ID, version, etc.
                scanned.Id = b.ReadBytes(8).Select(bb => (char)bb).ToArray();
                // Id is 8 bytes, but the check only needs "CHN2" somewhere in them. The other
                // bytes are kept as read and written back unchanged.
                if (!new string(scanned.Id).Contains("CHN2")) {
                    Console.WriteLine("Not a recognized 3DMM file..");
                    return null;
                }
                // Both version parts are little-endian 16-bit values, with the major part first.
                scanned.Version = new ushort[] { b.ReadUInt16(), b.ReadUInt16() };
                scanned.Marker = b.ReadUInt32();
                scanned.FileLength = b.ReadUInt32();
                scanned.IndexOffset = b.ReadUInt32();
                scanned.IndexLength = b.ReadUInt32();
                
                // A 32-bit header field at offset 28 is skipped here. Save fills this slot with
                // the file length.
                b.ReadUInt32();

                // The index starts with a 20-byte header: marker, chunk count, quads length,
                // 0xFFFFFFFF, then 20.
                fs.Seek(scanned.IndexOffset, SeekOrigin.Begin);
                scanned.IndexMarker = b.ReadUInt32();
                scanned.QuadCount = b.ReadUInt32();
                scanned.QuadsLength = b.ReadUInt32();

                // Format test, 0xFFFFFFFF - valid 3DMM 2.0 file.
                if (b.ReadUInt32() != uint.MaxValue) {
                    Console.WriteLine("Error: Format test failed.. Not equal to 0xFFFFFFFF");
                    return null;
                }
                // Index length test - check here just to ensure this is a valid file.
                if (b.ReadUInt32() != 20) {
                    Console.WriteLine("Error in IndexHeader: QuadIndexSize is not 20?");
                    return null;
                }

                // Record start of quad index data.
                uint index_offset = scanned.IndexOffset + 20;

                // The quad index entries (8 bytes each) follow the quad data and must lie within the file.
                if ((long)scanned.IndexOffset + 20L + scanned.QuadsLength + 8L * scanned.QuadCount > fs.Length) {
                    Console.WriteLine("Error in IndexHeader: Quad index exceeds file length.");
                    return null;
                }

                // Stacks give back their items last first, so chunk 0 gets the last name read.
                // Names therefore stay paired with the index entry read at the same position.
                Stack<string> nameStack = new Stack<string>();
                /*
                 Read strings.
                 At the end of the file (indexsize + 20) following the references for each Quad is
                 the file specified path for each. (Stored length-optional encoding).
                 */
                fs.Seek(index_offset + scanned.QuadsLength, SeekOrigin.Begin);
                // Each on-disk entry is an offset followed by a length. Because the stack pops in
                // reverse, the length comes out before the offset, and chunk 0 gets the last
                // entry.
                Stack<uint> indexoffsets = new Stack<uint>();
                for (int i = 0; i < scanned.QuadCount; i++) {
                    indexoffsets.Push(b.ReadUInt32());
                    indexoffsets.Push(b.ReadUInt32());
                }
                // Names are only read if bytes remain after the entries. ReadString expects a
                // 7-bit encoded length prefix and throws at end of stream if fewer names than
                // chunks are present.
                if (fs.Position < fs.Length) {
                    for (int i = 0; i < scanned.QuadCount; i++) {
                        nameStack.Push(b.ReadString());
                    }
                }
                
                // For each Quad in index, parse the parameters.
                scanned.Chunks = new _3DMMChunk[scanned.QuadCount];
                for (int i = 0; i < scanned.QuadCount; i++) {
                    string name = "";
                    // A chunk with no stored name gets an empty string.
                    if (nameStack.Count != 0) name = nameStack.Pop();
                    scanned.Chunks[i] = new _3DMMChunk(scanned, name);

                    // Set pointers
                    scanned.Chunks[i].IndexLength = indexoffsets.Pop();
                    scanned.Chunks[i].IndexOffset = indexoffsets.Pop();

                    // Entry offsets are relative to the end of the 20-byte index header, not to
                    // the start of the file.
                    if ((long)index_offset + scanned.Chunks[i].IndexOffset + scanned.Chunks[i].IndexLength > fs.Length) {
                        Console.WriteLine("Error in Quad index: Quad entry exceeds file length.");
                        return null;
                    }

                    fs.Seek(index_offset + scanned.Chunks[i].IndexOffset, SeekOrigin.Begin);

                    // Read rawish data
                    scanned.Chunks[i].Type = b.ReadChars(4).Reverse().ToArray();
                    scanned.Chunks[i].ID = b.ReadUInt32();
                    scanned.Chunks[i].SectionOffset = b.ReadUInt32();
                    scanned.Chunks[i].Mode = b.ReadChar();
                    // The section length is a 24-bit little-endian value, widened by a zero top
                    // byte, so the largest possible length is 16,777,215.
                    scanned.Chunks[i].SectionLength = BitConverter.ToUInt32(b.ReadBytes(3).Concat(new byte[] { 0 }).ToArray(), 0);
                    scanned.Chunks[i].ReferenceCount = b.ReadUInt16();
                    scanned.Chunks[i].ReferencedByCount = b.ReadUInt16();
                    // The fixed part of an entry is 20 bytes: type 4, ID 4, offset 4, mode 1,
                    // length 3, and two counts of 2 each. Each reference adds 12 bytes, so 3
                    // references need at least 56 bytes.
                    if (12L * scanned.Chunks[i].ReferenceCount + 20L > scanned.Chunks[i].IndexLength) {
                        Console.WriteLine("Error in Quad index: Reference count exceeds quad entry length.");
                        return null;
                    }
                    scanned.Chunks[i].References = new _3DMMFake[scanned.Chunks[i].ReferenceCount];

                    // Parse references
                    for (int j = 0; j < scanned.Chunks[i].ReferenceCount; j++) {
                        scanned.Chunks[i].References[j] = new _3DMMFake() { File = scanned };
                        scanned.Chunks[i].References[j].Type = b.ReadChars(4).Reverse().ToArray();
                        scanned.Chunks[i].References[j].ID = b.ReadUInt32();
                        scanned.Chunks[i].References[j].RefID = b.ReadUInt32();
                    }

                    // Check if we have a path as per last 32bits.
                    if (12 * scanned.Chunks[i].ReferenceCount + 20 != scanned.Chunks[i].IndexLength) {
                        ushort encoding = b.ReadUInt16();
                        char length = b.ReadChar();
                        switch (encoding) {

                            // 771 = ASCII
                            case 0x303: // 0x303 for 771
                                scanned.Chunks[i].String = new string(b.ReadChars(length));
                                scanned.Chunks[i].StringEncoding = Encoding.ASCII;
                                break;

                            // 1285 = Unicode
                            case 0x505: // 0x505 for 1285
                                // The length is taken as a byte count. Characters that ASCII
                                // cannot represent become '?' in the conversion.
                                scanned.Chunks[i].String = Encoding.ASCII.GetString(Encoding.Convert(Encoding.Unicode, Encoding.ASCII, b.ReadBytes(length)));
                                scanned.Chunks[i].StringEncoding = Encoding.Unicode;
                                break;

                            default:
                                scanned.Chunks[i].String = "";
                                scanned.Chunks[i].StringEncoding = Encoding.Default;
                                break;
                        }
                    } else {
                        scanned.Chunks[i].String = "";
                        scanned.Chunks[i].StringEncoding = Encoding.Default;
                    }

                    // Get section data itself. We're not going to parse it - that will probably be done elsewhere.
                    if ((long)scanned.Chunks[i].SectionOffset + scanned.Chunks[i].SectionLength > fs.Length) {
                        Console.WriteLine("Error in Quad index: Section data exceeds file length.");
                        return null;
                    }
                    fs.Seek(scanned.Chunks[i].SectionOffset, SeekOrigin.Begin);
                    // The cast to int cannot overflow, because a 24-bit length is always below
                    // 2^24.
                    scanned.Chunks[i].Source = b.ReadBytes((int)scanned.Chunks[i].SectionLength);
                }
            }

            // Sort quad index according to quad offset
            scanned.Sort(new IndexAscendingQuadOffsetOrder());

            // Assign array index numbers. This way the quads can be sorted again.
            for (uint i = 0; i < scanned.Chunks.Count; i++) {
                // ArrayNum records the position after the sort, so ArrayNumSort can bring this
                // order back later.
                scanned.Chunks[(int)i].ArrayNum = i;
            }

            return scanned;
        }

        /// <summary>
        ///     Writes the contents of <paramref name="file"/> into a binary file specified by <paramref name="filename"/>.
        /// </summary>
        /// <param name="filename">The file to write to.<br/>要写入的文件。</param>
        /// <param name="file">The _3DMMFile data structure to write from.<br/>要写入的 _3DMMFile 数据结构。</param>
        public static void Save(string filename, _3DMMFile file) {
            // OpenWrite does not truncate an existing file. Without SetLength(0), old bytes would
            // remain past the new end.
            using (FileStream fs = File.OpenWrite(filename))
            using (BinaryWriter b = new BinaryWriter(fs)) {
                fs.SetLength(0); // zero out file

                uint indexsize = 0, quadindexsize = 0;

                b.Write(file.Id);
                b.Write(file.Version[0]);
                b.Write(file.Version[1]);
                b.Write(file.Marker);
                // This writes 28 zero uints (112 bytes). The length and offset fields among them
                // are patched at the end, once their values are known.
                for (int i = 0; i < 28; i++) b.Write((uint)0);

                //
                // Write chunk data to file
                //

                // Sort chunks
                file.Sort(new DirectorySort());

                // Write actual quad data to file
                for (int i = 0; i < file.Chunks.Count; i++) {
                    file.Chunks[i].SectionOffset = (uint)fs.Position;
                    b.Write(file.Chunks[i].Source as byte[]);
                }

                //
                // Write index data.
                //

                // Write header
                file.IndexOffset = (uint)fs.Position;
                b.Write(file.IndexMarker);
                file.QuadCount = (uint)file.Chunks.Count();
                b.Write(file.QuadCount);
                // This slot is overwritten at the end with indexsize.
                b.Write(file.QuadsLength);
                b.Write(uint.MaxValue);
                b.Write(20);

                // Sort back
                file.Sort(new ArrayNumSort());

                for (int chunkwriting = 0; chunkwriting < file.Chunks.Count(); chunkwriting++) {
                    // The offset is relative to the end of the 20-byte index header, matching what
                    // Scan expects.
                    file.Chunks[chunkwriting].IndexOffset = (uint)fs.Position - (file.IndexOffset + 20);
                    file.Chunks[chunkwriting].IndexLength = 0;

                    b.Write(file.Chunks[chunkwriting].Type.Reverse().ToArray());
                    b.Write(file.Chunks[chunkwriting].ID);
                    b.Write(file.Chunks[chunkwriting].SectionOffset);
                    b.Write(file.Chunks[chunkwriting].Mode);
                    b.Write(file.Chunks[chunkwriting].SectionLength);

                    // SectionLength is written as 4 bytes. Stepping back one byte leaves a 3-byte
                    // length, because the next write covers the top byte.
                    fs.Seek(-1, SeekOrigin.Current);

                    file.Chunks[chunkwriting].ReferenceCount = (ushort)file.Chunks[chunkwriting].References.Count();
                    b.Write(file.Chunks[chunkwriting].ReferenceCount);
                    b.Write(file.Chunks[chunkwriting].ReferencedByCount);
                    file.Chunks[chunkwriting].IndexLength += 20;

                    for (ushort i = 0; i < file.Chunks[chunkwriting].ReferenceCount; i++) {
                        b.Write(file.Chunks[chunkwriting].References[i].Type.Reverse().ToArray());
                        b.Write(file.Chunks[chunkwriting].References[i].ID);
                        b.Write(file.Chunks[chunkwriting].References[i].RefID);
                        file.Chunks[chunkwriting].IndexLength += 12;
                    }

                    // quadindexsize includes the name padding, while IndexLength does not.
                    quadindexsize = file.Chunks[chunkwriting].IndexLength;

                    if (!String.IsNullOrWhiteSpace(file.Chunks[chunkwriting].String)) {
                        if (file.Chunks[chunkwriting].StringEncoding == Encoding.ASCII) {
                            char stringlength = (char)file.Chunks[chunkwriting].String.Length;
                            b.Write((ushort)0x303);
                            b.Write(stringlength);
                            foreach (char i in file.Chunks[chunkwriting].String) {
                                b.Write(i);
                            }
                            int p = 0;
                            // The name is padded to a multiple of 4 and followed by one terminator
                            // byte. For a 5-character name, p = 3 and IndexLength grows by 3 + 5 +
                            // 1 = 9.
                            if ((stringlength % 4) == 0) p = 0; else p = 4 - (stringlength % 4);
                            b.Write('\0');
                            for (int o = 0; o < p; o++) b.Write('\0');
                            file.Chunks[chunkwriting].IndexLength += 3u + stringlength + 1u;
                            quadindexsize = file.Chunks[chunkwriting].IndexLength + (uint)p;
                        } else if (file.Chunks[chunkwriting].StringEncoding == Encoding.Unicode) {
                            // Scan takes this length as a byte count of UTF-16 text. The name
                            // ends in a two-byte terminator and is padded to a multiple of 4.
                            byte[] name = Encoding.Unicode.GetBytes(file.Chunks[chunkwriting].String);
                            b.Write((ushort)0x505);
                            b.Write((char)name.Length);
                            b.Write(name);
                            b.Write((ushort)0);
                            int p = (4 - (3 + name.Length + 2) % 4) % 4;
                            for (int o = 0; o < p; o++) b.Write('\0');
                            file.Chunks[chunkwriting].IndexLength += 3u + (uint)name.Length + 2u;
                            quadindexsize = file.Chunks[chunkwriting].IndexLength + (uint)p;
                        }
                    }
                    indexsize += quadindexsize;
                }

                // Write Quad index
                file.Sort(new DirectorySort());
                uint quadindexlength = 0;

                for (int chunkwriting = 0; chunkwriting < file.Chunks.Count; chunkwriting++) {
                    b.Write(file.Chunks[chunkwriting].IndexOffset);
                    b.Write(file.Chunks[chunkwriting].IndexLength);
                    quadindexlength += 4 + 4;
                }

                // This brings back the order Scan leaves the chunks in.
                file.Sort(new IndexAscendingQuadOffsetOrder());

                // Fix header
                fs.Seek(16, SeekOrigin.Begin);

                file.IndexLength = 20 + indexsize + quadindexlength;
                file.FileLength = (uint)fs.Length;

                b.Write(file.FileLength);
                b.Write(file.IndexOffset);
                b.Write(file.IndexLength);
                b.Write(file.FileLength);

                // IndexOffset + 8 is the quads-length slot of the index header.
                fs.Seek(file.IndexOffset + 8, SeekOrigin.Begin);
                b.Write(indexsize);

                fs.Seek(file.FileLength, SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// Matches only on type and ID; RefID is ignored. First throws InvalidOperationException
        /// when no chunk matches.
        /// </summary>
        public _3DMMChunk UnfakeQuad(_3DMMFake fake) {
            return this.Chunks.First(chunk => chunk.ID == fake.ID && chunk.Type.SequenceEqual(fake.Type));
        }

        /// <summary>
        /// Chunks is replaced by a new List. List.Sort is not stable, so equal keys may change
        /// their relative order.
        /// </summary>
        public void Sort(IComparer<_3DMMChunk> comparer) {
            var temp = new List<_3DMMChunk>(Chunks);
            temp.Sort(comparer);
            Chunks = temp;
        }

        /// <summary>
        ///     Represents the current file.<br/>表示当前文件。
        /// </summary>
        /// <returns>"- (Filename)"</returns>
        public override string ToString() { return string.Format("- ({0})", Filename); }


        //
        //  Classes used for sorting.
        //

        internal class ArrayNumSort : IComparer<_3DMMChunk> {
            public int Compare(_3DMMChunk a, _3DMMChunk b) {
                // The uint difference is cast to int, so the result's sign matches the order only
                // while the values differ by less than 2^31.
                return (int)(a.ArrayNum - b.ArrayNum);
            }
        }

        internal class DirectorySort : IComparer<_3DMMChunk> {
            public int Compare(_3DMMChunk a, _3DMMChunk b) {
                // Chunks of the same type order by ID. Different types order by the culture-aware
                // CompareTo of their type text.
                if (a.Type.SequenceEqual(b.Type)) {
                    return (int)(a.ID - b.ID);
                } else {
                    return a.TypeAsString.CompareTo(b.TypeAsString);
                }
            }
        }

        internal class IndexAscendingQuadOffsetOrder : IComparer<_3DMMChunk> {
            public int Compare(_3DMMChunk a, _3DMMChunk b) {
                return (int)(a.IndexOffset - b.IndexOffset);
            }
        }
    }
}
