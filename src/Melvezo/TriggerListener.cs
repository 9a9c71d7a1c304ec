using UnityEngine;

namespace Melvezo
{
	/// <summary>
	/// 트리거 충돌 처리 메시지를 전달해주는 스크립트
	/// </summary>
	[AddComponentMenu("Melvezo/View/TriggerListener")]
	public class TriggerListener : MonoBehaviour
	{
		public string EventName;			// 정말로 디스패치할 이름
		public object FilterObj;			// 디스패처로 들어갈 메시지 필터 (EventName이 비어있을때만 사용합니다)
		
		/// <summary>
		/// With EventName set, the filter is null. Otherwise the filter is FilterObj, or the
		/// GameObject's name when FilterObj is null.
		/// </summary>
		void OnTriggerEnter( Collider other ) { enterMsg.Collider = other; GameSystem.Dispatch( enterMsg, EventName.IsNullOrEmpty() ? ( FilterObj ?? name ) : null ); }
		void OnTriggerStay( Collider other ) { stayMsg.Collider = other; GameSystem.Dispatch( stayMsg, EventName.IsNullOrEmpty() ? ( FilterObj ?? name ) : null ); }
		void OnTriggerExit( Collider other ) { exitMsg.Collider = other; GameSystem.Dispatch( exitMsg, EventName.IsNullOrEmpty() ? ( FilterObj ?? name ) : null ); }
		void OnTriggerEnter2D( Collider2D other ) { enter2dMsg.Collider = other; GameSystem.Dispatch( enter2dMsg, EventName.IsNullOrEmpty() ? ( FilterObj ?? name ) : null ); }
		void OnTriggerStay2D( Collider2D other ) { stay2dMsg.Collider = other; GameSystem.Dispatch( stay2dMsg, EventName.IsNullOrEmpty() ? ( FilterObj ?? name ) : null ); }
		void OnTriggerExit2D( Collider2D other ) { exit2dMsg.Collider = other; GameSystem.Dispatch( exit2dMsg, EventName.IsNullOrEmpty() ? ( FilterObj ?? name ) : null ); }
		
		// 재활용
		static TriggerListener.Enter enterMsg = new TriggerListener.Enter();
		static TriggerListener.Exit exitMsg = new TriggerListener.Exit();
		static TriggerListener.Stay stayMsg = new TriggerListener.Stay();
		static TriggerListener.Enter2D enter2dMsg = new TriggerListener.Enter2D();
		static TriggerListener.Exit2D exit2dMsg = new TriggerListener.Exit2D();
		static TriggerListener.Stay2D stay2dMsg = new TriggerListener.Stay2D();
		
		public class Enter : MessageBase		{ public Collider Collider; }						// IsTrigger == ON 의 충돌, 충돌 시작
		public class Exit : MessageBase			{ public Collider Collider; }						// IsTrigger == ON 의 충돌, 충돌 종료
		public class Stay : MessageBase			{ public Collider Collider; }						// IsTrigger == ON 의 충돌, 충돌 지속
		public class Enter2D : MessageBase		{ public Collider2D Collider; }						// IsTrigger == ON 의 충돌, 충돌 시작 (2D)
		public class Exit2D : MessageBase		{ public Collider2D Collider; }						// IsTrigger == ON 의 충돌, 충돌 종료 (2D)
		public class Stay2D : MessageBase		{ public Collider2D Collider; }						// IsTrigger == ON 의 충돌, 충돌 지속 (2D)
		
		// 좌동 *SetFilter
		public static void SetFilter( GameObject gameObj, object filterObj ) { SetFilter( gameObj.transform, filterObj ); }
		public static void SetFilter( Transform tr, object filterObj )
		{
			var trigger = tr.GetComponent<TriggerListener>();
			// Adds the listener when it is missing, so calling this on a bare object starts
			// relaying trigger events.
			if ( trigger == null ) { trigger = tr.gameObject.AddComponent<TriggerListener>(); }
			trigger.FilterObj = filterObj;
		}
		
	} // class TriggerListener

} // namespace Melvezo
