/*
 * Forwards the camera's OnRenderImage callback as a reusable Rendered message sent to
 * MessageFilter, and the static Enable and Disable calls attach, switch or remove this listener on
 * a GameObject.
 */
using UnityEngine;

namespace Melvezo
{
	/// <summary>
	/// OnRenderImage 메시지를 대신 전달해주는 스크립트
	/// </summary>
    [AddComponentMenu("Melvezo/View/RenderImageListener")]
	public class RenderImageListener : MonoBehaviour
	{
		public object MessageFilter;	// 메시지를 전달할 곳, 필터링입니다

		/// <summary>
		/// A single message object per listener is refilled on every render callback.
		/// </summary>
		RenderImageListener.Rendered renderedMsg = new RenderImageListener.Rendered();	// 재활용용 메시지
		public class Rendered : MessageBase
		{
			public Camera Camera;
			public RenderTexture Source;
			public RenderTexture Dest;
		}
		
		void Awake()
		{
			// The camera is looked up once here, so Camera stays null if no Camera component
			// exists at Awake.
			renderedMsg.Camera = GetComponent<Camera>();
		}

		void OnRenderImage( RenderTexture source, RenderTexture dest )
		{
			renderedMsg.Source = source;
			renderedMsg.Dest = dest;
			renderedMsg.Dispatch( MessageFilter );
			// Clearing the textures after dispatch stops the message holding them between frames.
			renderedMsg.Source = null;
			renderedMsg.Dest = null;
		}

		public static RenderImageListener Enable( Component comp, object filter = null )
		{
			return Enable( comp.gameObject, filter );
		}
		
		public static RenderImageListener Enable( GameObject gameObj, object filter = null )
		{
			var listener = gameObj.GetOrAddComponent<RenderImageListener>();
			listener.MessageFilter = filter;
			// Enabling again undoes a previous Disable that left the component in place.
			listener.enabled = true;
			return listener;
		}
		
		public static bool Disable( Component comp, bool destroyComponent = false )
		{
			return Disable( comp.gameObject, destroyComponent );
		}
		
		public static bool Disable( GameObject gameObj, bool destroyComponent = false )
		{
			var listener = gameObj.GetComponent<RenderImageListener>();
			if ( listener == null ) { return false; }
			listener.MessageFilter = null;
			// With destroyComponent set, the component is removed; otherwise it stays attached but
			// disabled.
			if ( destroyComponent )
				Destroy( listener, 0 );
			else
				listener.enabled = false;
			return true;
		}
		
	} // class RenderImageListener

} // namespace Melvezo
