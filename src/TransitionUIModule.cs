/*
 * Plays full-screen transitions on one panel: either a curtain that closes or opens a circle
 * around a focus point, or a fade to and from a color. The static Focus and Fade calls find the
 * registered module, cancel any running transition, record the type, direction and parameters, and
 * start DirectionControlChore. That chore sends Started, runs one or two halves through
 * SelectTransition, and sends Ended. Each material chore writes a shader value every frame from
 * its own start time. At the end it sets State to Out or In and hides the panel on In. Type goes
 * back to None only in Cancel, so InTransit stays true after a transition ends until Stop is
 * called.
 */
using System;
using System.Collections;
using UnityEngine;
using Melvezo;
using LodeRunner;

public class TransitionUIModule : Module
{
    /// <summary>
    /// Notify fills these fields with the current Type, Direction and State just before each send;
    /// one instance of each subclass is reused for every send.
    /// </summary>
    public class TransitionMessageBase : MessageBase
    {
        public TransitionType Transition;
        public TransitionDirection Direction;
        public TransitionState State;
    }

    public class Started : TransitionMessageBase { }
    public class Ended : TransitionMessageBase { }
    public class Switched : TransitionMessageBase { }

    [SceneObject("UIRoot/TransitionPanel")]
    private UIPanel panel;

    [SceneObject("UIRoot/TransitionPanel/FullScreenTexture")]
    private UITexture fsTexture;

    [AssetInstance("Transition/Mat_FocusCurtain")]
    private Material focusMat;
    [AssetInstance("Transition/Mat_Fade")]
    private Material fadeMat;

    private Chore transitChore;
    private Vector3 focusPos;
    private Color fadeColor;

    private Started startedMsg = new Started();
    private Switched switchedMsg = new Switched();
    private Ended endedMsg = new Ended();

    /// <summary>
    /// Corners of the -1..1 square in which CalculateMaxRadius measures the focus position.
    /// </summary>
    private Vector2[] corners =
    {
        new Vector2(-1.0f, 1.0f),
        new Vector2(-1.0f, -1.0f),
        new Vector2(1.0f, 1.0f),
        new Vector2(1.0f, -1.0f)
    };

    public TransitionType Type { get; private set; }
    public TransitionDirection Direction { get; private set; }
    public TransitionState State { get; private set; }
    public bool InTransit { get { return Type != TransitionType.None; } }

    public override void OnRegistered()
    {
        // Starts fully In with no transition, so InTransit is false until Focus or Fade runs.
        Type = TransitionType.None;
        Direction = TransitionDirection.In;
        State = TransitionState.In;
    }

    public override void OnUnregistering()
    {
    }

    private IEnumerator DirectionControlChore(float duration)
    {
        Notify(startedMsg);
        // State is On for the whole run. OutIn splits the duration, goes Out in the first half,
        // sends Switched, and comes back In in the second half. For example, 1.0 s gives two 0.5 s
        // halves.
        State = TransitionState.On;

        switch (Direction)
        {
        case TransitionDirection.Out: yield return SelectTransition(duration, false); break;
        case TransitionDirection.In: yield return SelectTransition(duration, true); break;
        case TransitionDirection.OutIn: yield return SelectTransition(duration * 0.5f, false); Notify(switchedMsg); yield return SelectTransition(duration * 0.5f, true); break;
        }

        Notify(endedMsg);
    }

    private IEnumerator FocusChore(float duration, bool oneToZero = false)
    {
        Material oriMat = focusMat;
        oriMat.SetFloat("_ScreenRatio", Screen.height / (float)Screen.width);
        oriMat.SetVector("_Focus", focusPos);
        float maxRadius = CalculateMaxRadius(focusPos);

        ChooseMaterial(oriMat);

        // t runs from 0 to 1 for Out and from 1 to 0 for In. The radius goes from maxRadius at t 0
        // to zero at t 1, so Out closes the curtain onto the focus point and In opens it. Clamp01
        // lands t exactly on its end value once the elapsed time reaches the duration, which ends
        // the loop.
        float beginT = oneToZero ? 1 : 0, endT = 1.0f - beginT;
        float t = beginT, startTime = TimeEx.Time;
        Material dynMat = null;
        while (t != endT)
        {
            t = Mathf.Clamp01((TimeEx.Time - startTime) / duration);
            if (oneToZero)
            {
                t = 1.0f - t;
            }

            // The panel's dynamic copy of the material is looked up each frame until it is found
            // and then cached. Until then, values are written to the material asset itself.
            Material mat = dynMat ?? (dynMat = panel.FindDynamicMaterial(oriMat)) ?? oriMat;
            float r = Mathf.Lerp(maxRadius, 0.0f, t);
            mat.SetFloat("_RadiusSqr", r * r);

            yield return WaitFor.Update();
        }

        // Finishing at t 1 means Out, with the screen covered. Finishing at 0 means In, and the
        // panel is hidden so nothing stays over the screen.
        State = t == 1.0f ? TransitionState.Out : TransitionState.In;
        if (State == TransitionState.In)
        {
            panel.SetActive(false);
        }
    }

    private IEnumerator FadeChore(float duration, bool oneToZero = false)
    {
        Material oriMat = fadeMat;
        ChooseMaterial(oriMat);

        float beginT = oneToZero ? 1 : 0, endT = 1.0f - beginT;
        float t = beginT, startTime = TimeEx.Time;
        Material dynMat = null;
        while (t != endT)
        {
            t = Mathf.Clamp01((TimeEx.Time - startTime) / duration);
            if (oneToZero)
            {
                t = 1.0f - t;
            }

            Material mat = dynMat ?? (dynMat = panel.FindDynamicMaterial(oriMat)) ?? oriMat;
            Color color = fadeColor;
            // Alpha follows t, so Out ends on the fade color fully opaque and In ends fully
            // transparent.
            color.a = t;
            mat.SetColor("_Color", color);

            yield return WaitFor.Update();
        }

        State = t == 1.0f ? TransitionState.Out : TransitionState.In;
        if (State == TransitionState.In)
        {
            panel.SetActive(false);
        }
    }

    private void DoFocus(TransitionDirection direction, Vector2 pos, float time)
    {
        // Cancelling first stops a running chore from writing State or material values alongside
        // the new one.
        Cancel();

        Type = TransitionType.Focus;
        Direction = direction;
        focusPos = pos;

        transitChore = Chore.Execute<float>(DirectionControlChore, time);
    }

    private void DoFade(TransitionDirection direction, Color color, float time)
    {
        Cancel();

        Type = TransitionType.Fade;
        Direction = direction;
        fadeColor = color;

        transitChore = Chore.Execute<float>(DirectionControlChore, time);
    }

    private void Cancel()
    {
        if (transitChore != null)
        {
            // State is left as it was; only the chore, Type and panel visibility are reset.
            transitChore.Cancel();
            transitChore = null;
        }
        Type = TransitionType.None;

        panel.SetActive(false);
    }

    private void Notify(TransitionMessageBase msg)
    {
        msg.Transition = Type;
        msg.Direction = Direction;
        msg.State = State;
        msg.Dispatch();
    }

    private IEnumerator SelectTransition(float duration, bool oneToZero)
    {
        // Type None reaches the throw; DoFocus and DoFade set a real Type before starting the
        // chore that calls this.
        switch (Type)
        {
        case TransitionType.Fade: return FadeChore(duration, oneToZero);
        case TransitionType.Focus: return FocusChore(duration, oneToZero);
        default: throw new Exception("Unreachable");
        }
    }

    private void ChooseMaterial(Material mat)
    {
        fsTexture.material = mat;
        panel.SetActive(true);
    }

    /// <summary>
    /// Returns the distance to the farthest corner, so a circle of that radius around the point
    /// covers the whole square. At (0,0) the result is √2 ≈ 1.41; at (1,1) the farthest corner is
    /// (-1,-1), giving √8 ≈ 2.83.
    /// </summary>
    private float CalculateMaxRadius(Vector2 pos)
    {
        float maxSqrMag = float.MinValue;
        for (int i = 0; i < corners.Length; i++)
        {
            Vector2 c = corners[i];
            float sqrMag = (c - pos).sqrMagnitude;
            if (maxSqrMag < sqrMag)
            {
                maxSqrMag = sqrMag;
            }
        }

        return Mathf.Sqrt(maxSqrMag);
    }

    /// <summary>
    /// Returns false and does nothing when no TransitionUIModule is registered; the position
    /// defaults to the origin.
    /// </summary>
    public static bool Focus(TransitionDirection direction, float time, Vector2 pos = default(Vector2))
    {
        TransitionUIModule mod = GameSystem.FindModule<TransitionUIModule>();
        if(mod == null)
        {
            return false;
        }

        mod.DoFocus(direction, pos, time);

        return true;
    }

    public static bool Fade(TransitionDirection direction, float time, Color color)
    {
        TransitionUIModule mod = GameSystem.FindModule<TransitionUIModule>();
        if (mod == null)
        {
            return false;
        }

        mod.DoFade(direction, color, time);

        return true;
    }

    public static bool Stop()
    {
        TransitionUIModule mod = GameSystem.FindModule<TransitionUIModule>();
        if (mod == null)
        {
            return false;
        }

        mod.Cancel();

        return true;
    }
}
