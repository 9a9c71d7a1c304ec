using LodeRunner.Common;

namespace LodeRunner
{
    /// <summary>
    /// Language names for comparing with I17N.Code.
    /// </summary>
    public static class I17NCode
    {
        public const LangCode Korean = LangCode.KO;
    }
}
