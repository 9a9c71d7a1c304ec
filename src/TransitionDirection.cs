/// <summary>
/// Out covers the screen, In uncovers it, OutIn covers and then uncovers it.
/// </summary>
public enum TransitionDirection
{
    In,
    Out,
    OutIn,
}
