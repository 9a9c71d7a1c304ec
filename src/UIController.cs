/*
 * Makes the screen panel the only active panel when the module registers; Update and
 * OnUnregistering do nothing.
 */
using UnityEngine;
using Melvezo;

public class UIController : Module
{
    [SceneObject("UIRoot/ScreenPanel")]
    private UIPanel screenPanel;

    public override void OnRegistered()
    {
        screenPanel.ActivateExclusively(true);
    }

    public override void Update()
    {
    }

    public override void OnUnregistering()
    {
    }
}
