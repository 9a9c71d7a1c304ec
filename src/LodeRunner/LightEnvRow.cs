/*
 * Declares a plain row type with public fields for an Id, a texture and light placement values,
 * colors kept as strings, and effect and playlist names; it has no behavior.
 */
using UnityEngine;

namespace LodeRunner
{
    public class LightEnvRow
    {
        public string Id;
        public string Gradation;
        public string LightTex;
        public int TextureIndex;
        public float LightX;
        public float LightY;
        public float LightEllipse;
        public float LightRadius;
        public float LightToX;
        public float LightToY;
        public string DarkColor;
        public string SpotlightInnerColor;
        public string SpotlightOuterColor;
        public string WeatherFX;
        public string Playlist;
    }
}
