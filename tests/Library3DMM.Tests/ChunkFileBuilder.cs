/*
 * Writes chunk container files byte by byte for tests to scan, patch and compare. Add queues
 * chunks in order; Build lays out the 128-byte header, each chunk's data, the index header, the
 * entries and their offset/length pairs, then goes back to fill the header's size and offset
 * fields; Scan passes the bytes through _3DMMFile.Scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Library3DMM.Tests
{
    /// <summary>
    /// Builds chunk container files in memory: a 128-byte header, the chunks' data, then the
    /// index (a 20-byte header, the entries, then an offset/length pair per entry).
    /// </summary>
    internal class ChunkFileBuilder
    {
        internal class Chunk
        {
            public string Type;
            public uint Id;
            public string Name = "";
            public byte[] Data = { 1, 0, 3, 3 };
            public (string Type, uint Id, uint RefId)[] Refs = { };
        }

        readonly List<Chunk> chunks = new List<Chunk>();

        public ChunkFileBuilder Add(string type, uint id, string name = "", params (string, uint, uint)[] refs)
        {
            // The data ends in the low byte of the ID, so chunks with different IDs have different
            // data; for example ID 2 gives 1, 0, 3, 3, 2.
            chunks.Add(new Chunk { Type = type, Id = id, Name = name, Refs = refs, Data = new byte[] { 1, 0, 3, 3, (byte)id } });
            return this;
        }

        public ChunkFileBuilder Add(Chunk chunk) { chunks.Add(chunk); return this; }

        /// <summary>Offset of the index header within the built file.</summary>
        public int IndexOffset => 128 + chunks.Sum(c => c.Data.Length);

        public byte[] Build()
        {
            var file = new MemoryStream();
            var w = new BinaryWriter(file);
            w.Write(Encoding.ASCII.GetBytes("CHN2PMHC"));
            w.Write((ushort)5); w.Write((ushort)4); w.Write(0x03030001);
            w.Write(new byte[112]);
            var sectionOffsets = chunks.Select(c => { uint at = (uint)file.Position; w.Write(c.Data); return at; }).ToList();

            var entries = new MemoryStream();
            var e = new BinaryWriter(entries);
            var pairs = new List<(uint Offset, uint Length)>();
            for (int i = 0; i < chunks.Count; i++)
            {
                Chunk c = chunks[i];
                uint start = (uint)entries.Position;
                // Type characters are stored reversed, so PATH is written as the bytes of HTAP.
                e.Write(Encoding.ASCII.GetBytes(c.Type).Reverse().ToArray());
                e.Write(c.Id);
                e.Write(sectionOffsets[i]);
                e.Write((byte)0);
                // The length takes the three low bytes of its little-endian form, after the zero
                // byte at entry offset 12.
                e.Write(BitConverter.GetBytes(c.Data.Length).Take(3).ToArray());
                e.Write((ushort)c.Refs.Length);
                // The referenced-by count is the number of references, across all chunks, whose
                // type and ID match this chunk; in Movie() PATH 2 gets 2, and two chunks sharing a
                // type and ID both get the same count.
                e.Write((ushort)chunks.Sum(p => p.Refs.Count(r => r.Type == c.Type && r.Id == c.Id)));
                foreach (var r in c.Refs)
                {
                    e.Write(Encoding.ASCII.GetBytes(r.Type).Reverse().ToArray());
                    e.Write(r.Id);
                    e.Write(r.RefId);
                }
                if (c.Name.Length > 0)
                {
                    e.Write((ushort)0x303);
                    e.Write((byte)c.Name.Length);
                    e.Write(Encoding.ASCII.GetBytes(c.Name));
                    e.Write((byte)0);
                }
                // The pair's length leaves out the padding that follows, which keeps each entry on
                // a 4-byte boundary.
                pairs.Add((start, (uint)entries.Position - start));
                while (entries.Position % 4 != 0) e.Write((byte)0);
            }

            uint indexOffset = (uint)file.Position;
            w.Write(0x03030001); w.Write(chunks.Count); w.Write((uint)entries.Length); w.Write(uint.MaxValue); w.Write(20);
            w.Write(entries.ToArray());
            foreach (var p in pairs) { w.Write(p.Offset); w.Write(p.Length); }

            w.Seek(16, SeekOrigin.Begin);
            // These header fields at offset 16 can only be written once the file length is known:
            // file length, index offset, index length including the pairs, then file length again.
            w.Write((uint)file.Length); w.Write(indexOffset); w.Write((uint)file.Length - indexOffset); w.Write((uint)file.Length);
            return file.ToArray();
        }

        public static _3DMMFile Scan(byte[] bytes)
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, bytes);
                // _3DMMFile.Scan takes a path, so the bytes go through a temporary file that is
                // deleted even when scanning throws.
                return _3DMMFile.Scan(path);
            }
            finally { File.Delete(path); }
        }

        public _3DMMFile Scan() => Scan(Build());
    }
}
