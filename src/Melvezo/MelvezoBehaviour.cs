/*
 * Registers each instance with GameSystem in Awake and unregisters it in OnDestroy; overrides must
 * call the base methods to keep this.
 */
using UnityEngine;

namespace Melvezo
{
  public class MelvezoBehaviour : MonoBehaviour
  {
    protected virtual void Awake()
    {
      GameSystem.RegisterObject(this);
    }

    protected virtual void OnDestroy()
    {
      GameSystem.UnregisterObject(this);
    }
  }
}
