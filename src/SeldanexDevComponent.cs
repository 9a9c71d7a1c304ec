using System;
using UnityEngine;

/// <summary>
/// SeldanexDevModule 보조: passes the engine's OnDrawGizmos call on to the module.
/// </summary>
public class SeldanexDevComponent : MonoBehaviour
{
    public Action OnDrawGizmosAction;

    void OnDrawGizmos()
    {
        if (OnDrawGizmosAction != null)
            OnDrawGizmosAction();
    }
}
