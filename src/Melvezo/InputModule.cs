/*
 * Polls registered keys every frame and dispatches KeyDowned and KeyUpped with the key code as
 * filter. It also polls network reachability on an interval and dispatches a message on each
 * change, and it applies sleep-timeout requests to Screen.sleepTimeout. Key presses are read
 * through WinInput, while releases come from Unity's Input.GetKeyUp. Each key's IsDown flag keeps
 * a held key from firing KeyDowned more than once.
 */
using System.Collections.Generic;

using UnityEngine;

using WindowsInput;

namespace Melvezo
{
	public class InputModule : Module
	{
		public class KeyDowned : MessageBase
		{
		}

		public class KeyUpped : MessageBase
		{
		}

		public class NetworkReachabilityChanged : MessageBase
		{
			public NetworkReachability	Prev;
			public NetworkReachability	Now;
			public bool		Online;
		}

		public class RequestSetSleepTimeout : MessageBase
		{
			public int	Timeout;
		}

		/// <summary>
		/// Filter holds the key code boxed as an object and is used as the dispatch filter for both
		/// key messages.
		/// </summary>
		private class KeyInfo
		{
			public KeyCode			Code;
			public object			Filter;
			public bool				IsDown;
		}

		private const float DEFAULT_NETWORK_POLLTIME = 1f;

		public float		NetworkPollTime = DEFAULT_NETWORK_POLLTIME;

		private List<KeyInfo>	keys = new List<KeyInfo>();

		private KeyDowned		keyDownMsg = new KeyDowned();
		private KeyUpped		keyUpMsg = new KeyUpped();
		private NetworkReachabilityChanged	networkMsg = new NetworkReachabilityChanged();

		private float			networkCheckTime;
		private NetworkReachability	prevReachability;

		public InputModule()
		{
		}

		public override void Update()
		{
			for(int i = 0; i < keys.Count; i++)
			{
				KeyInfo	keyInfo = keys[i];

				// Fires only on the transition from up to down. IsDown stays set until the key-up
				// loop clears it.
				if(keyInfo.IsDown == false && WinInput.GetKey(keyInfo.Code) == true)
				{
					keyInfo.IsDown = true;
					GameSystem.Dispatch(keyDownMsg, keyInfo.Filter);
				}
			}

			for(int i = 0; i < keys.Count; i++)
			{
				KeyInfo	keyInfo = keys[i];

				// Release detection does not check IsDown, so KeyUpped follows Input.GetKeyUp
				// alone.
				if(Input.GetKeyUp(keyInfo.Code) == true)
				{
					keyInfo.IsDown = false;
					GameSystem.Dispatch(keyUpMsg, keyInfo.Filter);
				}
			}

			CheckNetworkReachability();
		}

		[Handler]
		private void Handler_RequestSleepTime(RequestSetSleepTimeout msg)
		{
			Screen.sleepTimeout = msg.Timeout;
		}

		public static bool GetKey(KeyCode code)
		{
			return WinInput.GetKey(code);
		}

		/// <summary>
		/// Returns false without changes when the key is already registered, so each code appears
		/// at most once.
		/// </summary>
		public bool RegisterKey(KeyCode code)
		{
			KeyInfo	keyInfo = FindKey(code);
			if(keyInfo != null)
				return false;

			keyInfo = new KeyInfo();
			keyInfo.Code = code;
			keyInfo.Filter = code;

			keys.Add(keyInfo);

			return true;
		}

		public bool UnregisterKey(KeyCode code)
		{
			for(int i = 0; i < keys.Count; i++)
			{
				KeyInfo	keyInfo = keys[i];

				if(keyInfo.Code == code)
				{
					keys.RemoveAt(i);
					return true;
				}
			}

			return false;
		}

		public bool IsDowned(KeyCode code)
		{
			var	keyInfo = FindKey(code);
			if(keyInfo == null)
				return false;

			return keyInfo.IsDown;
		}

		private void CheckNetworkReachability()
		{
			// Time accumulates in deltaTime steps, so the check runs on the first frame at or
			// after NetworkPollTime, and the counter then resets to zero.
			networkCheckTime += Time.deltaTime;

			if(networkCheckTime < NetworkPollTime)
				return;

			networkCheckTime = 0f;

			NetworkReachability	now = Application.internetReachability;
			// prevReachability starts as NotReachable, the enum's zero value. If the device is
			// online at startup, the first poll dispatches a change.
			if(prevReachability != now)
			{
				networkMsg.Prev = prevReachability;
				networkMsg.Now = now;
				networkMsg.Online = now != NetworkReachability.NotReachable;

				GameSystem.Dispatch(networkMsg);

				prevReachability = now;
			}
		}

		private KeyInfo FindKey(KeyCode code)
		{
			for(int i = 0; i < keys.Count; i++)
			{
				KeyInfo	keyInfo = keys[i];

				if(keyInfo.Code == code)
					return keyInfo;
			}

			return null;
		}
	}
}
