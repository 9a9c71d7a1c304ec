/*
 * Opens and closes the game server session. On registration it creates the protocol from the
 * assembly catalog and hands it to the SSE module. Login builds a handshake key-value line from
 * account and log parameters, optionally adds field signatures, and opens a connection to an
 * endpoint chosen from config. Toy login and logout events drive Login and Logout. The Opened
 * handler either records the server name and user id and reports client options, or routes
 * failures through LoginFailed by response code.
 */
using System.Collections;
using System.Collections.Generic;
using Melvezo;
using LodeRunner;
using UnityEngine;
using Model = LodeRunner.Model;
using Protocol = LodeRunner.Protocol;


public class ServerModule : Module
{
	public string ServerName = null;
	public string UserId = null;

	// injection
	[Injection]
	ToyModule toy = null;

	[Injection]
	SSEModule sse = null;

	// fields
	SSEProtocol protocol = null;


	// interface
	public override void OnRegistered()
	{
		protocol = GameSystem.AssemblyCatalog.Create<SSEProtocol>("LodeRunnerProtocol");
		// Without a protocol, Login and Logout both return early, so the module stays inert.
		if (protocol == null)
		{
			Debug.LogError("ServerModule.OnRegistered(): LodeRunnerProtocol not found.");
			return;
		}
		sse.SetProtocol(protocol);

		// Outside the editor, login waits for the ToyModule LoginFinished event instead.
		if (Application.isEditor)
			Login();
	}

	public override void Update()
	{
	}
		
	public override void OnUnregistering()
	{
		sse.Close();
	}

	public void Login()
	{
		if (protocol == null)
			return;

		// Each guard returns silently, in this order: config switch off, toy account not logged in
		// (non-editor), or a connection already open or opening. The last two prevent duplicate
		// opens.
		if (GameSystem.IsConfigOn("ConnectServer") == false)
			return;

		if (Application.isEditor == false)
		{
			if (toy.IsLogined == false)
				return;
		}

		if (sse.IsConnected == true)
			return;

		if (sse.IsConnecting == true)
			return;

		KeyValueLine keyValues = new KeyValueLine();
		SetAccountParam(keyValues);
		SetCyletixLogParam(keyValues);

		// The first detail entry is always the key-value handshake line. The field signatures
		// follow as a second entry only when that config switch is on.
		List<string> details = new List<string>();
		details.Add(keyValues.ToString());

		if (GameSystem.IsConfigOn("CheckFieldSignature"))
			details.Add(protocol.FieldSignatures());

		sse.Open("LodeRunner", DecideEndpoint(), details);
	}

	public void Logout()
	{
		if (protocol == null)
			return;

		sse.Close();
	}

	/// <summary>
	/// Coroutine that tries Login and, unless already connected, waits until an Opened or Closed
	/// message arrives, whichever comes first. It ends immediately if a required module is missing
	/// or, outside the editor, the toy account is not logged in.
	/// </summary>
	public static IEnumerator AssureLogin()
	{
		// get module
		ToyModule toy = GameSystem.FindModule<ToyModule>();
		if (toy == null)
			yield break;

		// editor exception
		if (Application.isEditor == false)
		{
			// check toy login
			if (toy.IsLogined == false)
				yield break;
		}

		// get module
		SSEModule sse = GameSystem.FindModule<SSEModule>();
		if (sse == null)
			yield break;

		// get module
		ServerModule server = GameSystem.FindModule<ServerModule>();
		if (server == null)
			yield break;

		// try open
		server.Login();

		// check open
		if (sse.IsConnected)
			yield break;

		// wait server open
		WaitForMessages w = WaitFor.Messages();
		w.Kind<SSEModule.Opened>();
		w.Kind<SSEModule.Closed>();
		yield return w;
	}
	

	// handlers
	[Handler]
	IEnumerator Handler(ToyModule.LoginFinished msg)
	{
		if (msg.Success == false)
			yield break;

		yield return AssureLogin();
	}

	[Handler]
	void Handler(ToyModule.LogoutFinished msg)
	{
		Logout();
	}

	[Handler]
	void Handler(SSEModule.Opened msg)
	{
		// check result
		if (msg.Success == false)
		{
			LoginFailed(msg);
			return;
		}

		// serverName, userId
		KeyValueLine kvl = new KeyValueLine(msg.Details[0]);
		ServerName = kvl["ServerName"];
		UserId = kvl["UserId"];
		Model.Storage.ServerName = ServerName;
		StorageModule.SaveAll();

		// report
		Protocol.ReportClientOption message = new Protocol.ReportClientOption();
		message.BGMMute = Model.Storage.BGMMute;
		message.DpadFix = Model.Storage.DpadFix;
		message.InverseEditorCursor = Model.Storage.InverseEditorCursor;
		message.UseControlGuide = Model.Storage.UseControlGuide;
		message.LangCode = Model.Storage.GetLangCode();
		// Reports the stored client options to the server once per successful open.
		message.Dispatch("ToServer");
	}



	// utils
	string DecideEndpoint()
	{
		// A ServerIp config value overrides the named servers, with the fixed port appended.
		string serverIp = GameSystem.Config.Get("ServerIp");
		if (string.IsNullOrEmpty(serverIp) == false)
			return serverIp + ":29992";

		// A missing ServerName falls back to "Dev". Names are compared in lower case, and any
		// unlisted name shares the local case.
		string serverName = GameSystem.Config["ServerName"] ?? "Dev";
		switch (serverName.ToLower())
		{
			default:
			case "local":
				return "127.0.0.1:29992";

			case "dev":
				return "203.0.113.10:54321";

			case "test":
				return "203.0.113.10:54322";

			case "live":
				return "live-server.example:5678";

			case "ios":
				return "203.0.113.20:5678";

			case "official":
				return "official-server.example:5678";
		}
	}

	void LoginFailed(SSEModule.Opened msg)
	{
		// Handshake codes other than LoginFailed are only logged.
		if (msg.Code != SilvervineServerEngine.HandshakeResultCode.LoginFailed)
		{
			Debug.Log("Server handshake failed: " + msg.Code);
			return;
		}

		// A refused handshake carries no details (SSEModule.HandshakeFailed), so the reason reads as Unknown.
		KeyValueLine kvl = new KeyValueLine(msg.Details != null && msg.Details.Count > 0 ? msg.Details[0] : null);
		Protocol.LoginResponse response = kvl.GetEnum<Protocol.LoginResponse>("LoginResponse", Protocol.LoginResponse.Unknown);
		switch (response)
		{
			case Protocol.LoginResponse.GameTypeInvalid:
				Debug.LogError("Server GameType Invalid: " + kvl["GameType"]);
				break;

			case Protocol.LoginResponse.VersionLow:
				// LowVersion is dispatched so other modules can react to an outdated client.
				new LowVersion().Dispatch();
				Debug.LogError("Server Protocol Version mismatch. Server: " + kvl["ProtocolVersion"] + " Client: 0.001.1");
				break;
				
			case Protocol.LoginResponse.ProtocolFieldSignatureInvalid:
				Debug.LogError("Server Protocol Field Invalid: " + kvl["SignatureCheck"]);
				break;
				
			case Protocol.LoginResponse.NpTokenInvalid:
				Debug.LogError("Server login failed: " + msg.Code + " / " + response);
				// On an invalid token, toy login is retried with true unless the Market config is
				// Samsung.
				if(GameSystem.IsConfigCase("Market", "Samsung") == false)
					toy.Login(true);
				break;

			default:
				Debug.Log("Server login failed: " + msg.Code + " / " + response);
				break;
		}
	}

	void SetAccountParam(KeyValueLine keyValues)
	{
		keyValues["ClientVersion"] = GameSystem.Config["Version"];
		keyValues["ProtocolVersion"] = "0.001.1";
		
		// In the editor the login key and name come from the device plus the admin secret. On
		// devices they come from the toy account, and an empty user name becomes "Runner".
		if (Application.isEditor == true)
		{
			keyValues["LoginKey"] = SystemInfo.deviceUniqueIdentifier;
			keyValues["Name"] = SystemInfo.deviceName;
			keyValues["Secret"] = Model.AppKey.AdminSecret;
		}
		else
		{
			keyValues["LoginKey"] = toy.Npsn;
			keyValues["Name"] = string.IsNullOrEmpty(toy.NpUserName) == true ? "Runner" : toy.NpUserName;
			keyValues["NpToken"] = toy.NpToken;
		}
	}

	void SetCyletixLogParam(KeyValueLine keyValues)
	{
		if (Application.isEditor == false)
		{
			// Market is derived from the build platform. The editor always reports "None" and
			// "Korea".
			keyValues["Market"] = ApplicationEx.IsForAndroid == true ? "PlayStore" : "AppStore";
			keyValues["Country"] = toy.Country.ToString();
		}
		else
		{
			keyValues["Market"] = "None";
			keyValues["Country"] = "Korea";
		}

		keyValues["Language"] = Model.Storage.GetLangCode().ToString();
		keyValues["OS"] = SystemInfo.operatingSystem;
	}

	// messages
	public class LowVersion : MessageBase { }

}
