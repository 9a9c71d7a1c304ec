// Stand-in for Unity's Gradient and GradientMode (holds its blend mode; evaluates nothing).
namespace UnityEngine
{
    public enum GradientMode
    {
        Blend = 0,
        Fixed = 1,
    }

    public class Gradient
    {
        public GradientMode mode;
    }
}
