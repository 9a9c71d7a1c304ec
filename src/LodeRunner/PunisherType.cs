namespace LodeRunner
{
    /// <summary>
    /// Stage.csv PunisherType column: which StageOptions set drives the hurry message and the
    /// time punishers.
    /// </summary>
    public enum PunisherType
    {
        None,
        Set1,
        Set2,
        Set3,
        Set4,
        Set5,
    }
}
