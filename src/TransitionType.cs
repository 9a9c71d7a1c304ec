/// <summary>
/// Kind of the running TransitionUIModule transition; None when nothing runs.
/// </summary>
public enum TransitionType
{
    None,
    Fade,
    Focus,
}
