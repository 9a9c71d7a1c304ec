// Stand-in for Unity's Random (one shared pseudo-random generator).
namespace UnityEngine
{
    public static class Random
    {
        static System.Random rng = new System.Random();

        // A float between min and max.
        public static float Range(float min, float max)
        {
            return min + (float)rng.NextDouble() * (max - min);
        }

        // Excludes max; gives min when max <= min.
        public static int Range(int min, int max)
        {
            return max <= min ? min : rng.Next(min, max);
        }

        public static float value { get { return (float)rng.NextDouble(); } }
    }
}
