using UnityEngine;

namespace Melvezo
{
    /// <summary>
    /// 아바타 캐릭터가 특정 애니메이션을 넘겼을 때 메시지를 전송한다
    /// </summary>
    [AddComponentMenu("Melvezo/MechanimStateAssistant")]
	public class MechanimStateAssistant : StateMachineBehaviour
	{
		//------------------------------------------------------------
		// 몽키엑스 버그로 인하여 ScriptableObject 를 오염시키지 못함
		// - http://forum.unity3d.com/threads/cant-pass-value-from-editor-to-destroy.190148/#post-1298343
		//------------------------------------------------------------
		[HideInInspector]
		public object MessageReceiver = null;
		
		/// <summary>
		/// One shared instance per message type serves every animator, so a receiver must copy any
		/// field it needs before the dispatch returns.
		/// </summary>
		private static Exited exitedMsg = new Exited();
		private static ClipCompleted clipCompletedMsg = new ClipCompleted();
		
		public class MessageBase : Melvezo.MessageBase
		{
			public Animator Animator;	// 애니메이터 (디스패치 동안만 유효합니다)
			
			public string FullStateName;	// 'Base Layer.Kick'
			public string StateName;		// 'Kick'
			public int FullStateHash;		// Animator.StringToHash( FullStateName )	<- Animator.parameters 에서 제공되는 nameHash 와 동일
			public int StateHash;			// Animator.StringToHash( StateName )
			public int LayerIndex;			// 'Animator.layerIndex'

			public bool IsState( string stateName )		{ return StateName == stateName; }
			public bool IsFullState( string fullStateName )	{ return FullStateName == fullStateName; }
		}
		
		public class Exited : MessageBase			// 애니메이션 종료(또는 전환)가 완료되었다
		{
		}

		public class ClipCompleted : MessageBase	// 애니메이션 클립을 1번 재생했다
		{
		}

		public bool PrintLog = false;

		// 만약 OnStateEntered 나 OnStateExit 가 호출될때 메시지 수신자가 없다면, 해당 메시지를 디스패치 하지 않습니다.
		public bool FilteredOnlyDispatching = true;

		// 애니메이션 재생 퍼센트 : 애니메이션 종료를 알아보기 위한 변수
		private float t = 0;


		//-----------------------------------------------------
		// 초기화
		//-----------------------------------------------------
		
		// 리시버를 설정한다 - 치환입니다!
		public static bool SetReceiver( GameObject gameObj, object receiver )
		{
			var animator = gameObj.GetComponent<Animator>();
			if ( animator == null ) { return false; }
			// GetBehaviour returns only the first matching behaviour, so only that one gets the
			// receiver.
			var stateAssist = animator.GetBehaviour<MechanimStateAssistant>();
			if ( stateAssist == null ) { return false; }
			// Replaces any earlier receiver instead of adding a second one.
			stateAssist.MessageReceiver = receiver;
			return true;
		}
		
		public static bool SetReceiver( Animator animator, object receiver )
		{
			var stateAssist = animator.GetBehaviour<MechanimStateAssistant>();
			if ( stateAssist == null ) { return false; }
			stateAssist.MessageReceiver = receiver;
			return true;
		}
		
		public static bool SetPrintLog( Animator animator, bool value )
		{
			var stateAssist = animator.GetBehaviour<MechanimStateAssistant>();
			if ( stateAssist == null ) { return false; }
			stateAssist.PrintLog = value;
			return true;
		}
		
		public static bool SetPrintLog( GameObject gameObj, bool value )
		{
			var animator = gameObj.GetComponent<Animator>();
			if ( animator == null ) { return false; }
			var stateAssist = animator.GetBehaviour<MechanimStateAssistant>();
			if ( stateAssist == null ) { return false; }
			stateAssist.PrintLog = value;
			return true;
		}

		// Use this for initialization
		void Start ()
		{
		}

		void OnDestroy()
		{
			// 리시버가 OnDestroy가 불린 경우에는 삭제 전까지 수신을 받기 때문에 아래 코드를 통해 차단
			MessageReceiver = null;
		}

		// PlayMakerAlphaAnimationBehaviour 에 있는 버그 수정: Animator Clone 된 객체에 MechanimStateAssistant 가 존재하지 않는 버그
		void OnDespawn()
		{
			MessageReceiver = null;
		}


		//-----------------------------------------------------
		// 이벤트
		//-----------------------------------------------------

		public override void OnStateEnter( Animator animator, AnimatorStateInfo info, int layerIndex )
		{
			// Reset on every entry, because normalizedTime starts again from zero in each new
			// state.
			t = 1;
		}

		public override void OnStateUpdate( Animator animator, AnimatorStateInfo info, int layerIndex )
        {
			// t holds the next whole loop count to report. With t = 1 and normalizedTime reaching
			// 1.0, ClipCompleted fires once; a looping state then waits for 2.0, 3.0 and so on.
			if ( t <= info.normalizedTime )
			{
				Dispatch( clipCompletedMsg, animator, layerIndex, info.fullPathHash, info.shortNameHash );
                // A non-looping state sets t to float.MaxValue, so it reports completion only once
                // per entry.
                t = info.loop ? t + 1 : float.MaxValue;
			}
		}

		public override void OnStateExit( Animator animator, AnimatorStateInfo info, int layerIndex )
		{
			Dispatch( exitedMsg, animator, layerIndex, info.fullPathHash, info.shortNameHash );
		}

		
		private void Dispatch( MessageBase msg, Animator animator, int layerIndex, int fullStateHash, int stateHash )
		{
			// With no receiver and filtering on, the name lookups and the dispatch are skipped
			// entirely.
			if ( FilteredOnlyDispatching && MessageReceiver == null ) { return; }

			msg.Animator = animator;
			msg.FullStateName = animator.GetHashName( fullStateHash );
			msg.StateName = animator.GetHashName( stateHash );
			msg.FullStateHash = fullStateHash;
			msg.StateHash = stateHash;
			msg.LayerIndex = layerIndex;
			msg.Dispatch( MessageReceiver );
			// Cleared after dispatch so the shared static message does not keep the animator alive
			// between calls.
			msg.Animator = null;
		}
	}

} // namespace Melvezo
