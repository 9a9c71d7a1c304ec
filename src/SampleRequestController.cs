/*
 * A module showing request and reply flows. On registration it sends a Request01 with a callback
 * delegate and a Request02 with the module itself as the target. Handler_Request01 serves
 * Request01 by filling its reply field and replying. Chore01 shows a coroutine waiting for a
 * reply.
 */
using UnityEngine;
using System.Collections;
using Melvezo;

public class SampleRequestController : global::Melvezo.Module
{
	//==========================================================//
	// 요청 정의
	//==========================================================//
	// [Reply] 가 붙은 멤버에는 응답 데이터가 담기게 된다.
	public class Request01 : RequestBase
	{
		public string Id;
		public string Password;
		public string Language;
		
		[Reply]
		public string AccessToken;
	}
	
	public class Request02 : RequestBase
	{
		public int Price;
		public string Manufacturer;         // 제조사
		public int BundleCount;             // 번들응용 구매갯수
		
		[Request]
		public string StoreId;             // 상품ID
	}

	public class RefreshCall : MessageBase
	{
	};










	public override void OnRegistered()
	{
		GameSystem.Request
		(
			new Request01
			{
				Id = "Bla",
				Password = "BlaBla",
			},
			Request01Callback
		);
		// The module instance is passed in place of a delegate.
		GameSystem.Request
		(
			new Request02
			{
				StoreId = "Bla",
			},
			this
		);
	}

	void Request01Callback(Request01 req)
	{
		Debug.Log("Request01의 응답이 돌아와서 요청에 연결된 콜백이 실행되었다.");
	}


	// "Reply":
	// 모듈에 지정된 응답 메소드
	[Melvezo.ReplyHandler]
	void ReplyHandler_Request02(Request02 req)
	{
		Debug.Log("Request02의 응답이 돌아와서 모듈에 지정된 [ReplyHandler]를 통해 수신하였다.");
	}

	// "Request":
	// 모듈에 지정된 요청 처리 메소드
	[Melvezo.RequestHandler]
	void Handler_Request01(Request01 req)
	{
		// The reply field must be set before GameSystem.Reply, because the same request object is
		// what gets replied with.
		req.AccessToken = "BlaBla";
		
		GameSystem.Reply(req);
	}



	// "Wait":
	// Chore 안에서 응답 대기
	IEnumerator Chore01()
	{
		Debug.Log("Chore 시작. Requst01 요청을 보낸다.");
		
		Request01 req = new Request01();
		// The coroutine stays suspended at this yield until the reply for req comes back.
		yield return WaitFor.Reply<Request01>(req);
		
		Debug.Log("Request01 의 응답이 돌아왔다.");
	}
}
