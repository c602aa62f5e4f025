/*
 * Top-level payload for one version's material request: the block sizes, each with an id, an
 * integer code and integer X, Y and Z dimensions, together with all materials; both lists are
 * stored exactly as passed.
 */
namespace ObdaRa.DTOs
{
    public class MaterialDatabase
    {
        public MaterialDatabase(
            List<BlockSize> blockSizes,
            List<Material> materials)
        {
            BlockSizes = blockSizes;
            Materials = materials;
        }
        
        public List<BlockSize> BlockSizes { get; }
        public List<Material> Materials { get; }
    }

    public class BlockSize
    {
        public BlockSize(
            Guid id,
            int code,
            int x,
            int y,
            int z)
        {
            Id = id;
            Code = code;
            X = x;
            Y = y;
            Z = z;
        }
        
        public Guid Id { get; }

        public int Code { get; }

        public int X { get; }
        public int Y { get; }
        public int Z { get; }
    }
}
