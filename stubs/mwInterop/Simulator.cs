// Stands in for the MeldeRix engine's (mwInterop) machine/scene model, namespace MeldeRix.CNCSim: Simulator, NodeFactory,
// MachineNode, MachineGeometryNode. Plain stand-in: no simulation; it keeps the nodes the project adds (id, mesh copy,
// transform, colours, visibility) so that reads give them back. AddNode/RemoveNode, CreateGeometryNode and the node's
// display properties are the store that the project's Viewer facade (002) writes through.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace MeldeRix.CNCSim
{
    public class Simulator : IDisposable
    {
        private readonly Dictionary<int, MachineNode> nodes = new Dictionary<int, MachineNode>();
        private int nextId = 1;

        public MachineNode MachineDefinition { get; set; }
        public NodeFactory NodeFactory { get; } = new NodeFactory();

        /// <summary>The node with that id, or null.</summary>
        public MachineNode GetNodeById(int id) => nodes.TryGetValue(id, out var node) ? node : null;

        /// <summary>Adds the node under a new id (1, 2, ...) and returns the id.</summary>
        public int AddNode(MachineNode node)
        {
            node.Id = nextId++;
            nodes[node.Id] = node;
            return node.Id;
        }

        public bool RemoveNode(int id) => nodes.Remove(id);

        public IEnumerable<MachineNode> Nodes => nodes.Values;

        public void Dispose() => nodes.Clear();
    }

    public class NodeFactory
    {
        public MachineNode CreateMachineDefinitionNode() => new MachineNode();

        /// <summary>A geometry node holding a copy of the mesh.</summary>
        public MachineGeometryNode CreateGeometryNode(ReadonlyMeshf mesh) => new MachineGeometryNode(mesh);
    }

    public class MachineNode
    {
        public int Id { get; internal set; }
        public bool IsVisible { get; set; } = true;
    }

    public class MachineGeometryNode : MachineNode
    {
        private readonly List<ReadonlyMeshf> meshes;

        internal MachineGeometryNode(ReadonlyMeshf mesh)
        {
            ReadonlyMeshf copy = mesh is ColoredMeshf colored ? new ColoredMeshf(colored) : new ReadonlyMeshf();
            if (!(mesh is ColoredMeshf)) copy.CopyFrom(mesh);
            meshes = new List<ReadonlyMeshf> { copy };
        }

        public List<ReadonlyMeshf> GetMeshes() => new List<ReadonlyMeshf>(meshes);

        /// <summary>Node to world transform; identity at first.</summary>
        public TransformationMatrixManaged GlobalMatrix { get; set; } = new TransformationMatrixManaged(true);

        /// <summary>Box around the mesh points after GlobalMatrix, null for an empty mesh.</summary>
        public BoundingBoxf GetGlobalBoundingBox() => BoundingBoxf.Of(meshes.SelectMany(m => m.Points).Select(p => p.TransformedPoint(GlobalMatrix)));

        public Color Color { get; set; } = Color.Gray;
        public Color EdgeColor { get; set; } = Color.Black;
        public float EdgeThickness { get; set; } = 1;
        public bool EdgesVisible { get; set; }
        public short Transparency { get; set; }
    }
}
