/*
 * Maps the Escape key to OnPress and OnClick messages on this GameObject, but only for the back
 * button enabled most recently and only while input is not blocked.
 */
using System.Collections.Generic;
using UnityEngine;
using Melvezo;

public class UIBackButton : MonoBehaviour
{
    /// <summary>
    /// Looked up lazily and shared by all back buttons; the lookup is retried while it is still
    /// null.
    /// </summary>
    private static InputBlockModule inputBlockModule;

    /// <summary>
    /// Kept in enable order, so the last element is the most recently enabled button and the only
    /// one that reacts to a press.
    /// </summary>
    private static List<UIBackButton> backButtons = new List<UIBackButton>();
    private bool pressed = false;

    private bool InputBlocked
    {
        get
        {
            if (inputBlockModule == null)
            {
                inputBlockModule = GameSystem.FindModule<InputBlockModule>();
            }
            return inputBlockModule != null && inputBlockModule.IsBlocked;
        }
    }

    [UnityHandler]
    private void OnEnable()
    {
        backButtons.Add(this);
        pressed = false;
    }

    [UnityHandler]
    private void OnDisable()
    {
        // A button disabled while held sends a release so its receivers are not left pressed; no
        // click is sent.
        if (pressed)
        {
            SendMessage("OnPress", false, SendMessageOptions.DontRequireReceiver);
        }

        backButtons.Remove(this);
    }

    [UnityHandler]
    private void Update()
    {
        // A press needs this button to be last in the list and input to be unblocked. A release
        // and click follow whenever it was pressed, even if it has lost that position or input has
        // been blocked in the meantime.
        if (Input.GetKeyDown(KeyCode.Escape) && backButtons.LastElement() == this && !InputBlocked)
        {
            SendMessage("OnPress", true, SendMessageOptions.DontRequireReceiver);
            pressed = true;
        }

        if (Input.GetKeyUp(KeyCode.Escape) && pressed)
        {
            SendMessage("OnPress", false, SendMessageOptions.DontRequireReceiver);
            pressed = false;
            SendMessage("OnClick", SendMessageOptions.DontRequireReceiver);
        }
    }
}
