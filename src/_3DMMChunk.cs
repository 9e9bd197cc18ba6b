/*
 * Holds one chunk read from a 3DMM file: its header fields, its references to other chunks and its
 * raw section bytes. Which chunks reference this one is worked out on demand, by scanning every
 * chunk of the owning file for a reference that FakeQuadComparer says matches on type and ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Library3DMM {
    public class _3DMMChunk {
        public _3DMMChunk(_3DMMFile file, string path) {
            this.File = file;
            this.path = path;
        }

        private string path;

        /// <summary>
        ///     The index number of the chunk when read from the source file.
        ///     Used for sorting.
        ///     从源文件读取时该块的索引编号。用于排序。
        /// </summary>
        public uint ArrayNum { get; set; }

        public _3DMMFile File { get; set; }

        public uint ID { get; set; }
        public uint IndexLength { get; set; }
        public uint IndexOffset { get; set; }
        public char Mode { get; set; }
        public ushort ReferenceCount { get; set; }
        public ushort ReferencedByCount { get; set; }
        public IList<_3DMMFake> References { get; set; }
        public uint SectionLength { get; set; }
        public uint SectionOffset { get; set; }
        public IList<byte> Source { get; set; }
        public string String { get; set; }
        public Encoding StringEncoding { get; set; }
        public char[] Type { get; set; }

        public string TypeAsString { get { return new string(Type); } }

        /// <summary>
        /// Rebuilt on each call by scanning all chunks, so unlike the stored ReferencedByCount it
        /// follows the current reference lists. A chunk with no File has none.
        /// </summary>
        public IList<_3DMMChunk> ReferencedBy { get {
                if (File == null) return new _3DMMChunk[] { };
                return File.Chunks.Where(c => c.References.Contains(new _3DMMFake(this), new FakeQuadComparer())).ToArray();
            } }

        public ushort ReferencedByCnt { get {
                if (File == null) return 0;
                return (ushort)File.Chunks.Count(c => c.References.Contains(new _3DMMFake(this), new FakeQuadComparer()));
            } }

        /// <summary>
        /// For type ABCD, ID 5 and an empty String this gives "ABCD - 5"; a non-empty String adds "
        /// (name)".
        /// </summary>
        public override string ToString() { return String.Format("{0} - {1}{2}", TypeAsString, ID, (String.IsNullOrEmpty(String) ? "" : String.Format(" ({0})", String))); }
    }

    public class FakeQuadComparer : IEqualityComparer<_3DMMFake> {

        /// <summary>
        /// RefID is ignored, so two references to the same chunk match even when their RefID values
        /// differ.
        /// </summary>
        public bool Equals(_3DMMFake x, _3DMMFake y) {
            return (x.ID == y.ID) && (x.Type.SequenceEqual(y.Type));
        }

        /// <summary>
        /// Equal items always share an ID, so hashing on the ID alone stays consistent with Equals.
        /// </summary>
        public int GetHashCode(_3DMMFake obj) {
            return (int)obj.ID;
        }
    }
}
