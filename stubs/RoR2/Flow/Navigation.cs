// Stand-in for the game's (RoR2) navigation: hull masks, physics layers, node graphs on flat ground and spawn points.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RoR2.Navigation;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum HullMask
    {
        None = 0,
        Human = 1,
        Golem = 2,
        BeetleQueen = 4
    }

    // The game's physics layers (flat ground is on "world").
    public partial struct LayerIndex
    {
        public static readonly LayerIndex world = new LayerIndex(11);
        public readonly int intVal;

        private LayerIndex(int value) { intVal = value; }

        public LayerMask mask => 1 << intVal;
    }

    public partial class SpawnPoint : MonoBehaviour
    {
        private static readonly List<SpawnPoint> instances = new List<SpawnPoint>();
        public static readonly ReadOnlyCollection<SpawnPoint> readOnlyInstancesList = instances.AsReadOnly();
        public bool consumed;

        private void OnEnable() => instances.Add(this);
        private void OnDisable() => instances.Remove(this);

        public static SpawnPoint AddSpawnPoint(Vector3 position, Quaternion rotation)
        {
            var go = new GameObject("SpawnPoint");
            go.transform.position = position;
            go.transform.rotation = rotation;
            return go.AddComponent<SpawnPoint>();
        }
    }

    // Keeps players from spawning within its radius.
    public partial class PlayerSpawnInhibitor : MonoBehaviour
    {
        private static readonly List<PlayerSpawnInhibitor> instances = new List<PlayerSpawnInhibitor>();
        public static readonly ReadOnlyCollection<PlayerSpawnInhibitor> readOnlyInstancesList = instances.AsReadOnly();
        public float radius = 10f;

        private void OnEnable() => instances.Add(this);
        private void OnDisable() => instances.Remove(this);

        public bool IsInhibiting(NodeGraph graph, NodeGraph.NodeIndex node) =>
            graph.GetNodePosition(node, out var position) && (position - transform.position).sqrMagnitude < radius * radius;
    }
}

namespace RoR2.Navigation
{
    [Flags]
    public enum NodeFlags : byte
    {
        None = 0,
        NoCeiling = 1,
        TeleporterOK = 2,
        NoCharacterSpawn = 4,
        NoChestSpawn = 8,
        NoShrineSpawn = 16
    }

    public partial class NodeGraph : ScriptableObject
    {
        public partial struct NodeIndex : IEquatable<NodeIndex>
        {
            public int nodeIndex;
            public NodeIndex(int nodeIndex) { this.nodeIndex = nodeIndex; }
            public bool Equals(NodeIndex other) => nodeIndex == other.nodeIndex;
            public override bool Equals(object other) => other is NodeIndex index && Equals(index);
            public override int GetHashCode() => nodeIndex;
        }

        public partial struct Node
        {
            public Vector3 position;
            public NodeFlags flags;
            public HullMask forbiddenHulls;
        }

        public Node[] nodes = new Node[0];

        // A square grid of ground nodes at y = 0 around the origin; the outer ring forbids character spawns.
        public static NodeGraph CreateGrid(int size, float spacing)
        {
            var graph = CreateInstance<NodeGraph>();
            graph.name = "GroundNodeGraph";
            graph.nodes = new Node[size * size];
            float offset = (size - 1) * spacing * 0.5f;
            for (int x = 0; x < size; x++)
                for (int z = 0; z < size; z++)
                {
                    bool edge = x == 0 || z == 0 || x == size - 1 || z == size - 1;
                    graph.nodes[x * size + z] = new Node
                    {
                        position = new Vector3(x * spacing - offset, 0f, z * spacing - offset),
                        flags = edge ? NodeFlags.NoCharacterSpawn : NodeFlags.TeleporterOK
                    };
                }
            return graph;
        }

        /// <summary>
        /// Every node counts as active in this stub, since its nodes have no gates, whereas the
        /// game's graph also leaves out nodes behind closed gates.
        /// </summary>
        public List<NodeIndex> GetActiveNodesForHullMaskWithFlagConditions(HullMask hullMask, NodeFlags requiredFlags, NodeFlags forbiddenFlags)
        {
            var result = new List<NodeIndex>();
            for (int i = 0; i < nodes.Length; i++)
                if ((nodes[i].forbiddenHulls & hullMask) == 0 && (nodes[i].flags & requiredFlags) == requiredFlags && (nodes[i].flags & forbiddenFlags) == 0)
                    result.Add(new NodeIndex(i));
            return result;
        }

        public bool GetNodePosition(NodeIndex node, out Vector3 position)
        {
            bool valid = node.nodeIndex >= 0 && node.nodeIndex < nodes.Length;
            position = valid ? nodes[node.nodeIndex].position : Vector3.zero;
            return valid;
        }
    }
}
