using System;
using System.Collections.Generic;
using UnityEngine;
using Melvezo;

namespace LodeRunner
{
    /// <summary>
    /// One wire of a wire set: a Spine animation of the "CustomObject/Wire" prefab placed at
    /// offset (world units) from the set's top-left tile.
    /// </summary>
    [Serializable]
    public class WireInfo
    {
        public string animationName;
        public Vector3 offset;
        public Vector3 scale = Vector3.one;
    }

    /// <summary>
    /// Wires hung together over an area of size tiles. occupyTiles are the cells that must be
    /// free, counted right and up from the area's top-left tile. An inside set hangs inside a
    /// room, the others in a furrow.
    /// </summary>
    [Serializable]
    public class WireSet
    {
        public bool isInside;
        public PointI size;
        public List<PointI> occupyTiles = new List<PointI>();
        public List<WireInfo> wires = new List<WireInfo>();

        /// <summary>
        /// The same set mirrored left to right.
        /// </summary>
        public WireSet CreateInverted()
        {
            var inverted = new WireSet();
            inverted.isInside = isInside;
            inverted.size = size;

            for (int i = 0; i < occupyTiles.Count; ++i)
            {
                PointI p = occupyTiles[i];
                inverted.occupyTiles.Add(new PointI(size.x - 1 - p.x, p.y));
            }

            float width = size.x * Coordinates.TILE_WIDTH_IN_WORLD;
            for (int i = 0; i < wires.Count; ++i)
            {
                WireInfo w = wires[i];
                var mirrored = new WireInfo();
                mirrored.animationName = w.animationName;
                mirrored.offset = new Vector3(width - w.offset.x, w.offset.y, w.offset.z);
                mirrored.scale = new Vector3(-w.scale.x, w.scale.y, w.scale.z);
                inverted.wires.Add(mirrored);
            }
            return inverted;
        }
    }

    /// <summary>
    /// The wire sets StageDecorator hangs in user maps (Resources "WireSetData"). The mirrored
    /// sets are made from wireSets on first use.
    /// </summary>
    public class WireSetData : ScriptableObject
    {
        public List<WireSet> wireSets = new List<WireSet>();

        [NonSerialized]
        private List<WireSet> invertedWireSets;

        public List<WireSet> InvertedWireSets
        {
            get
            {
                if (invertedWireSets == null)
                {
                    invertedWireSets = new List<WireSet>(wireSets.Count);
                    for (int i = 0; i < wireSets.Count; ++i)
                        invertedWireSets.Add(wireSets[i].CreateInverted());
                }
                return invertedWireSets;
            }
        }
    }
}
