/*
 * Reports renderer visibility changes from Unity's OnBecameVisible and OnBecameInvisible as Culled
 * messages dispatched through GameSystem, with NameObj as the filter.
 */
using UnityEngine;

namespace Melvezo
{
  [AddComponentMenu("Melvezo/View/CullListener")]
  public class CullListener : MonoBehaviour
  {
    public System.Object NameObj;

    /// <summary>
    /// Adds the listener if missing and sets the filter object; each later visibility change
    /// allocates a new Culled message.
    /// </summary>
    public static void RegisterName(GameObject gameObj, System.Object nameObj)
    {
      var cl = gameObj.GetComponent<CullListener>();
      if (cl == null)
      {
        cl = gameObj.AddComponent<CullListener>();
      }
      cl.NameObj = nameObj;
    }

    public class Culled : MessageBase
    {
      public bool Visible;
    }

    void OnBecameVisible()
    {
      GameSystem.Dispatch(new Culled() { Visible = true }, NameObj);
    }

    void OnBecameInvisible()
    {
      GameSystem.Dispatch(new Culled() { Visible = false }, NameObj);
    }
  }
}
