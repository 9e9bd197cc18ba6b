using Library3DMM;

namespace BMDLReaderWriter
{
    /// <summary>
    /// A BMDL (body-part model) chunk. Its mesh is read by _3DMMHelper.BMDLtoMesh.
    /// </summary>
    public class BMDL
    {
        readonly _3DMMChunk baseChunk;

        private BMDL(_3DMMChunk chunk)
        {
            baseChunk = chunk;
        }

        public static implicit operator BMDL(_3DMMChunk input)
        { return new BMDL(input); }
    }
}
