/*
 * Forwards Unity 3D and 2D collision callbacks as GameSystem messages, with one message type per
 * enter, stay and exit phase. Each callback writes the collision into a static message object
 * shared by all listeners. It then dispatches that message with a filter computed from EventName,
 * FilterObj and the object's name. SetFilter attaches the listener on demand and sets the filter
 * object.
 */
using UnityEngine;

namespace Melvezo
{
  [AddComponentMenu("Melvezo/View/CollisionListener")]
  public class CollisionListener : MonoBehaviour
  {
    public class Enter : MessageBase
    {
      public Collision Collision;
    }

    public class Exit : MessageBase
    {
      public Collision Collision;
    }

    public class Stay : MessageBase
    {
      public Collision Collision;
    }

    public class Enter2D : MessageBase
    {
      public Collision2D Collision;
    }

    public class Exit2D : MessageBase
    {
      public Collision2D Collision;
    }

    public class Stay2D : MessageBase
    {
      public Collision2D Collision;
    }

    /// <summary>
    /// Shared across all listeners; the Collision field is overwritten on each callback and left
    /// set after dispatch.
    /// </summary>
    private static Enter enterMsg = new Enter();
    private static Exit exitMsg = new Exit();
    private static Stay stayMsg = new Stay();

    private static Enter2D enter2dMsg = new Enter2D();
    private static Exit2D exit2dMsg = new Exit2D();
    private static Stay2D stay2dMsg = new Stay2D();

    /// <summary>
    /// Only checked for emptiness. When empty, the filter is FilterObj, or the GameObject name if
    /// FilterObj is null; when set, messages go out with a null filter. ?? binds tighter than ?:,
    /// so the name fallback applies only in the empty case.
    /// </summary>
    public string EventName;
    public System.Object FilterObj;

    void OnCollisionEnter(Collision col)
    {
      enterMsg.Collision = col;
      var filter = string.IsNullOrEmpty(this.EventName) ? FilterObj ?? this.name : null;
      GameSystem.Dispatch(enterMsg, filter);
    }

    void OnCollisionStay(Collision col)
    {
      stayMsg.Collision = col;
      var filter = string.IsNullOrEmpty(this.EventName) ? FilterObj ?? this.name : null;
      GameSystem.Dispatch(stayMsg, filter);
    }

    void OnCollisionExit(Collision col)
    {
      exitMsg.Collision = col;
      var filter = string.IsNullOrEmpty(this.EventName) ? FilterObj ?? this.name : null;
      GameSystem.Dispatch(exitMsg, filter);
    }

    void OnCollisionEnter2D(Collision2D col)
    {
      enter2dMsg.Collision = col;
      var filter = string.IsNullOrEmpty(this.EventName) ? FilterObj ?? this.name : null;
      GameSystem.Dispatch(enter2dMsg, filter);
    }

    void OnCollisionStay2D(Collision2D col)
    {
      stay2dMsg.Collision = col;
      var filter = string.IsNullOrEmpty(this.EventName) ? FilterObj ?? this.name : null;
      GameSystem.Dispatch(stay2dMsg, filter);
    }

    void OnCollisionExit2D(Collision2D col)
    {
      exit2dMsg.Collision = col;
      var filter = string.IsNullOrEmpty(this.EventName) ? FilterObj ?? this.name : null;
      GameSystem.Dispatch(exit2dMsg, filter);
    }

    /// <summary>
    /// Adds a CollisionListener when the object lacks one, so this call alone is enough to start
    /// receiving collision messages.
    /// </summary>
    public static void SetFilter(GameObject gameObj, System.Object filter)
    {
      SetFilter(gameObj.transform, filter);
    }

    public static void SetFilter(Transform tr, System.Object filter)
    {
      var cl = tr.GetComponent<CollisionListener>();
      if (cl == null)
      {
        cl = tr.gameObject.AddComponent<CollisionListener>();
      }
      cl.FilterObj = filter;
    }
  }
}
