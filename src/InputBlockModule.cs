/*
 * Blocks input by activating a panel and unblocks it either on request or after a timed wait. The
 * static BlockInput and AllowInput look up the registered module and do nothing when none is
 * registered. Block may start a Chore that calls Clear when its duration ends, and Allow cancels
 * that Chore before clearing.
 */
using Melvezo;
using System.Collections;
using UnityEngine;

public class InputBlockModule : Module
{
    [SceneObject("UIRoot/InputBlockPanel")]
    UIPanel panel;
    [SceneObject("UIRoot/InputBlockPanel/InputBlockWidget")]
    UIWidget widget;

    Chore waitChore;
    float endTime;

    public bool IsBlocked { get { return panel.isActiveAndEnabled; } }

    public override void OnRegistered()
    {
        panel.SetActive(false);
        // The widget stays active, so switching the panel on or off alone blocks or unblocks
        // input.
        widget.SetActive(true);
    }

    public override void OnUnregistering()
    {
        Allow();
    }

    IEnumerator WaitChore(float duration)
    {
        endTime = TimeEx.RealtimeSinceStartup + duration;
        yield return WaitFor.Seconds(duration);
        Clear();
    }

    public static void AllowInput()
    {
        var module = GameSystem.FindModule<InputBlockModule>();
        if (module == null)
        {
            return;
        }
        module.Allow();
    }

    public static void BlockInput(float duration = 0f)
    {
        var module = GameSystem.FindModule<InputBlockModule>();
        if (module == null)
        {
            return;
        }
        module.Block(duration);
    }

    void Allow()
    {
        CancelWait();
        Clear();
    }

    void Block(float duration)
    {
        panel.SetActive(true);

        // A duration of zero or less blocks until AllowInput is called.
        if (0f < duration)
        {
            if (waitChore != null)
            {
                // An existing wait that ends no earlier than the new request is kept; otherwise it
                // is cancelled and restarted with the new duration.
                if (TimeEx.Time + duration <= endTime)
                {
                    return;
                }
                else
                {
                    CancelWait();
                }
            }
            waitChore = Chore.Execute<float>(WaitChore, duration);
        }
    }

    void CancelWait()
    {
        if (waitChore != null)
        {
            waitChore.Cancel();
        }
    }

    void Clear()
    {
        waitChore = null;
        panel.SetActive(false);
        endTime = 0f;
    }
}
