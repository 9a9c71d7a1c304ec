namespace LodeRunner
{
    /// <summary>
    /// Gold size; BigGoldSwitch grows Normal to Big to Bigger.
    /// </summary>
    public enum GoldType
    {
        Normal,
        Big,
        Bigger,
    }
}
