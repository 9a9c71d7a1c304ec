// Stand-in for Unity's Renderer, MeshRenderer, ParticleSystemRenderer and LineRenderer (hold materials, sorting and points; draw nothing).
using System;

namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] Material m_SharedMaterial;
        bool ownsMaterial;

        public bool enabled { get; set; } = true;
        public string sortingLayerName { get; set; } = "Default";
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get { return m_SharedMaterial; }
            set { m_SharedMaterial = value; ownsMaterial = false; }
        }

        // Reading gives this renderer its own copy of the shared material (made once); assigning makes it the renderer's own.
        public Material material
        {
            get
            {
                if (!ownsMaterial && m_SharedMaterial != null)
                {
                    var copy = new Material(m_SharedMaterial);
                    copy.name = m_SharedMaterial.name + " (Instance)";
                    m_SharedMaterial = copy;
                    ownsMaterial = true;
                }
                return m_SharedMaterial;
            }
            set { m_SharedMaterial = value; ownsMaterial = true; }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[0];

        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();

        public int numPositions
        {
            get { return positions.Length; }
            set { Array.Resize(ref positions, Math.Max(0, value)); }
        }

        public void SetPosition(int index, Vector3 position) { positions[index] = position; }
        public Vector3 GetPosition(int index) { return positions[index]; }
    }
}
