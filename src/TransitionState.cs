/// <summary>
/// State of the TransitionUIModule screen: In is uncovered, On is moving, Out is covered.
/// </summary>
public enum TransitionState
{
    In,
    On,
    Out,
}
