using BestHTTP;

namespace Melvezo {
	/// <summary>
	/// Sends the request and triggers when it finishes (Response is null when no response came;
	/// see Request.Exception).
	/// </summary>
	public class ChoreSignalHTTP : ChoreSignal {
		public HTTPRequest Request { get; private set; }
		public HTTPResponse Response { get; private set; }

		public ChoreSignalHTTP(HTTPRequest request) {
			Request = request;
			request.Callback = OnFinished;
			request.Send();
		}

		void OnFinished(HTTPRequest request, HTTPResponse response) {
			Response = response;
			Trigger();
		}
	}
}
