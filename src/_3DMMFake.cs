using System;

namespace Library3DMM {
    /// <summary>
    /// A reference entry from a chunk's index. The base constructor leaves File null, so File must
    /// be set before Unfake is called, as Scan does.
    /// </summary>
    public class _3DMMFake : _3DMMChunk {
        public uint RefID { get; set; }

        /// <summary>
        ///     Creates a new fake quad. Do not use this constructor when parsing. It's literally
        ///     only for class convenience. If a chunk is referenced in the file, it will give that
        ///     specific chunk type and chunk id.
        /// </summary>
        /// <param name="chunk">The _3DMMChunk to class off of.</param>
        public _3DMMFake(_3DMMChunk chunk = null) : base(null, "") {
            if (chunk != null) {
                Type = chunk.Type;
                ID = chunk.ID;
            }
        }
        
        /// <summary>
        /// Throws if no chunk in File has this type and ID.
        /// </summary>
        public _3DMMChunk Unfake() { return File.UnfakeQuad(this); }

        public override string ToString() { return String.Format("{0} - {1} : {2}", TypeAsString, ID, RefID); }
    }
}
