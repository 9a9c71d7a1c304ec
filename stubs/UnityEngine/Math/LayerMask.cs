// Stand-in for Unity's LayerMask (a bit mask of layers, and the layer-name table).
using System.Collections.Generic;

namespace UnityEngine
{
    public struct LayerMask
    {
        int m_Mask;

        public int value { get { return m_Mask; } set { m_Mask = value; } }

        public static implicit operator int(LayerMask mask) { return mask.m_Mask; }
        public static implicit operator LayerMask(int intVal) { LayerMask m = new LayerMask(); m.m_Mask = intVal; return m; }

        // The engine's built-in layers; the project's own layers (its settings file is not in the
        // repository) take the free user slots 8..31 in the order they are first named.
        static readonly Dictionary<string, int> layers = new Dictionary<string, int>
        {
            { "Default", 0 }, { "TransparentFX", 1 }, { "Ignore Raycast", 2 }, { "Water", 4 }, { "UI", 5 },
        };
        static int nextUserLayer = 8;

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            int layer;
            if (layers.TryGetValue(layerName, out layer)) return layer;
            if (nextUserLayer > 31) return -1;
            layer = nextUserLayer++;
            layers[layerName] = layer;
            return layer;
        }
    }
}
