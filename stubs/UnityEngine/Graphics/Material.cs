// Stand-in for Unity's Material and Shader (a material holds its shader and the property values set on it; nothing is drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        Shader() { }

        // Shaders are art this repository does not hold: each name gives one shader object, made once.
        public static Shader Find(string name)
        {
            Shader s;
            if (!shaders.TryGetValue(name, out s))
            {
                s = new Shader();
                s.name = name;
                shaders[name] = s;
            }
            return s;
        }
    }

    public class Material : Object
    {
        [Serializable]
        class Property
        {
            public string name;
            public Color color;
            public Vector4 vector;
            public float number;
            public Texture texture;
        }

        [SerializeField] Shader m_Shader;
        [SerializeField] List<Property> properties = new List<Property>();

        Material() { }

        public Material(Shader shader) { m_Shader = shader; }

        public Material(Material source)
        {
            m_Shader = source.m_Shader;
            name = source.name;
            foreach (var p in source.properties)
                properties.Add(new Property { name = p.name, color = p.color, vector = p.vector, number = p.number, texture = p.texture });
        }

        public Shader shader { get { return m_Shader; } set { m_Shader = value; } }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

        Property Find(string name, bool create)
        {
            foreach (var p in properties)
                if (p.name == name)
                    return p;
            if (!create)
                return null;
            var np = new Property { name = name };
            properties.Add(np);
            return np;
        }

        public void SetFloat(string name, float value) { Find(name, true).number = value; }
        public float GetFloat(string name) { var p = Find(name, false); return p != null ? p.number : 0f; }
        public void SetColor(string name, Color value) { var p = Find(name, true); p.color = value; p.vector = value; }
        public Color GetColor(string name) { var p = Find(name, false); return p != null ? p.color : Color.clear; }
        public void SetVector(string name, Vector4 value) { var p = Find(name, true); p.vector = value; p.color = value; }
        public void SetTexture(string name, Texture value) { Find(name, true).texture = value; }
        public Texture GetTexture(string name) { var p = Find(name, false); return p != null ? p.texture : null; }

        // Would bind the shader pass for immediate drawing; there is no device. Reports the pass as usable.
        public bool SetPass(int pass) { return true; }
    }
}
