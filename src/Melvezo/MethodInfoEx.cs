/*
 * Shared empty argument array for reflection calls taking no parameters.
 */
namespace Melvezo
{
    public static class MethodInfoEx
    {
        public static readonly object[] NO_PARAMS = new object[0];
    }
}
