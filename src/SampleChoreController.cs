using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Melvezo;

public class SampleChoreController : global::Melvezo.Module
{
	[SceneObject("UIRoot/Map_Panel/Friend_Button")]
	GameObject friendButtonObj;


	//==========================================================//
	// 메시지 정의
	//==========================================================//

	public class Message01 : MessageBase
	{
		public int Value;
	}

	public class Message02 : MessageBase
	{
		public int Value;
	}

	public class Message03 : MessageBase
	{
		public int Value;
	}


	//==========================================================//
	// 초이스 정의
	//==========================================================//
	class Chore01 : ChoreBase
	{
		// 초이스마다 구별되는 저장공간을 가진다.
		int value;
		
		/// <summary>
		/// The resource is taken at construction and given back in End, so every instance that is
		/// built should also be executed to completion or cancellation.
		/// </summary>
		public Chore01(int value_)
		{
			this.value = value_;
			
			AllocateResource();
		}
		
		public override IEnumerator Start()
		{
			yield return WaitFor.OnDisplaying();
			
			Debug.Log("Chore01.Start(): " + value);
		}
		public override void End(Chore chore)
		{
			DeallocateResource();
		}
		
		void AllocateResource()
		{
		}
		void DeallocateResource()
		{
		}
	}


	[Handler(KeyCode.F12)]
	void Handler_Clicked(InputModule.KeyDowned msg)
	{
		StartSample();
	}

	void StartSample()
	{
		Debug.Log("----메소드를 Chore 로 바로 실행시키기----");
		
		// The returned Chore is discarded, so this run cannot be cancelled or reset from here.
		Chore.Execute(Method01);
		
		// Chore클래스로 바로 시작시키는 경우를 위해 Chore.Execute() 메소드를 제공한다.
		Chore chore = Chore.Execute(Method01);
		
		// Chore 인스턴스에는 다음과 같은 메소드가 존재한다.
		chore.Cancel();     // 코루틴의 실행을 취소한다.
		chore.Reset();      // 코루틴의 실행을 초기 상태로 되돌린다.
		chore.Execute();    // Reset() 이후에 Execute() 를 실행하면 초이스를 재시작시킬 수 있다.
		
		
		Debug.Log("----작업이 여러번 실행될 수 있어서 자신만의 저장공간을 가져야 하는 경우----");
		
		// Each iteration builds its own Chore01, so the two runs keep separate value fields (0 and
		// 1) and separate resources.
		for (int i = 0; i < 2; ++i)
		{
			Chore01 chore01 = new Chore01(i);
			chore01.Execute();
		}
	}

	IEnumerator Method01()
	{
		yield return WaitFor.FixedUpdate();
		yield return WaitFor.Update();
		yield return WaitFor.OnDisplaying();
		yield return WaitFor.Seconds(1.5f);
		
		yield return Method02();
		
		// Random.value lies in [0, 1], so each branch is taken about half the time.
		if (Random.value > 0.5f)
			yield return Method03(2);
		else
			yield return Method03(3);
		
		// [코루틴 내에서 다른 코루틴을 호출하는 방법 2가지]
		// 인라인 메소드 형태로 호출
		// 무명 초이스 형태로 호출
		
		yield return Chore.Execute(Method04);
		
		// Yielding a null Chore is shown as allowed here.
		Chore passedChore = null;
		yield return passedChore;
	}

	IEnumerator Method02()
	{
		// [메시지 대기의 방법]
		{
			GameSystem.DelayedDispatch(1.0f, new Message01());
			
			yield return WaitFor.Message<Message01>();
		}
		// [메시지 대기의 방법]
		{
			var msg01 = new Message01();
			msg01.Value = 42;
			
			GameSystem.DelayedDispatch(1.0f, msg01);
			
			// Keep the wait object in a variable; the received message is read from it only after
			// the yield completes.
			var w01 = WaitFor.Message<Message01>();
			yield return w01;
			Debug.Log("메세지의 내용은: " + w01.Message.Value);
			
			// Message 의 내용은 ChoreSignalMessage<Message01> 형식의 인스턴스 변수 Message 에 담기게 된다.
		}
		// [메시지 대기의 방법]
		{
			var msg02 = new Message02();
			msg02.Value = 13;
			
			GameSystem.DelayedDispatch(1.0f, msg02);
			
			// Only the first arriving message is captured, so at most one of Message1 and Message2
			// is non-null afterwards.
			var w02 = WaitFor.Messages<Message01, Message02>();
			yield return w02;
			
			if (w02.Message1 != null)
				Debug.Log("Message01 이 도착: " + w02.Message1.Value);
			if (w02.Message2 != null)
				Debug.Log("Message02 가 도착: " + w02.Message2.Value);
		}
		// [메시지 대기의 방법]
		// T의 종류 뿐만 아니라 name 으로 지정하는 것을 통해 구별하도록 한다.
		var msg03 = new Message03();
		msg03.Value = 77;
		
		GameSystem.DelayedDispatch(1.0f, msg03);
		
		var w03 = WaitFor.Messages<Message01, Message02, Message03>("Login_Button", "Server", null);
		yield return w03;
		
		// [메시지 대기의 방법]
		// 무한히 대기할 수도 있기때문에 Expire()(만료기간) 을 통해 시간이 경과되면 대기가 자동으로 종료되도록 한다.
		// 이 메소드는 Kind<T>()를 순서대로 호출하면서 수신 대기하는 메시지 종류를 늘리는 식으로 동작한다.
		{
			GameSystem.DelayedDispatch(1.0f, new Message03());
			
			var w04 = WaitFor.Messages();
			w04.Kind<Message01>("Name");
			// Passing null as the filter places no name condition on Message02.
			w04.Kind<Message02>(null, HandlerPriority.Early);
			// Without an expiry this wait could last forever, since the Message03 dispatched above
			// is not among the registered kinds.
			w04.Expire(2.0f);
			
			yield return w04;
			
			// Message holds whichever registered kind arrived first; it stays null when the wait
			// expired.
			Message01 sampleMsg1 = w04.Message as Message01;
			if (sampleMsg1 != null)
				Debug.Log("Message01 도착: " + sampleMsg1.Value);
			
			if (w04.IsExpired)
				Debug.Log("메세지가 오지 않고 2초가 지나버렸다.");
		}
		
		
		
		// 외부에서 강제로 초이스를 종료시키는 것도 가능하다.
		{
			// Cancelling after the wait has already finished is shown here only to demonstrate
			// IsCanceled.
			w03.Cancel();
			
			if (w03.IsCanceled)
				Debug.Log("누군가가 직접 취소시켰다.");
		}
		
		
		
		// [WaitForReturn]
		// 결과값을 가져와야 하는 경우를 위해 반환 값을 가져오도록 도우미 기능을 제공한다.
		{
			var w07 = WaitFor.Return(Method05());
			yield return w07;
			
			Debug.Log("Return is : " + w07.Value);
		}
	}

	IEnumerator Method03(int value)
	{
		yield return null;
		
		Debug.Log("인자를 넘겨받아서 여러가지 로직을 처리할 수도 있을 것이다.: " + value);
		
		// 모든 코루틴 체인을 중단시킨다.
		if (value == 42)
			yield return ChoreInstruction.BreakAllChain();
	}

	IEnumerator Method04()
	{
		yield return null;
	}

	// 특수한 목적의 초이스
	// - 여기서는 함수의 반환 값을 받기 위한 초이스 저장형식이다.
	IEnumerator<ChoreReturn<int>> Method05()
	{
		// When the coin toss wins, 42 is returned early; otherwise the routine waits two updates.
		if (RandomEx.CoinToss())
		{
			yield return ChoreReturn.Return<int>(42);
		}
		
		yield return ChoreReturn.Control(WaitFor.Update());

		yield return ChoreReturn.WaitFor.Update();
	}
}
