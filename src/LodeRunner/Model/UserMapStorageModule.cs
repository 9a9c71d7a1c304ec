/*
 * Keeps the player's own stage maps in local Storage, keyed by slot number from 1 to 20, and keeps
 * them in step with the server. Saving hashes the map data with a 128-bit Murmur hash so that
 * unchanged maps can be recognised. The hasher is created in OnRegistered, so SaveTo and every
 * chore that saves depend on registration happening first. Each request handler is a coroutine. It
 * sends its server request with WaitFor.Reply on "ToServer", fetches map data over HTTP when the
 * reply lacks it, updates local state, and answers with ReplyResult.
 */
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Melvezo;
using LodeRunner.Protocol;
using Murmur;
using UnityEngine;

namespace LodeRunner.Model
{
public class UserMapStorageModule : Module
{
	/// <summary>
	/// Index i holds the state of slot i + 1, as written by DownloadAllChore.
	/// </summary>
	public List<LodeRunner.Common.SlotState> ServerSlotStates = new List<LodeRunner.Common.SlotState>();
	public List<LodeRunner.Common.UserMap> DailyMap = new List<LodeRunner.Common.UserMap>();
	
	private HashAlgorithm murmur; 

	public override void OnRegistered()
	{
		ServerSlotStates.FillNewElement(20);
		murmur = MurmurHash.Create128(0u, true, AlgorithmPreference.Auto);
		murmur.Initialize();
	}

	public override void Update()
	{
	}

	public override void OnUnregistering()
	{
		murmur.Clear();
	}

	/// <summary>
	/// Hashes the map first. If the stored map for the slot has the same hash, its counts are
	/// copied into the Last fields, and the like gain is then added to AccLikeCount. Example:
	/// stored LikeCount 7 and new LikeCount 10 with the same hash give LastLikeCount 7 and add 3. A
	/// negative difference is added as well; only the log line is skipped.
	/// </summary>
	public void SaveTo(int slotNumber, LodeRunner.Common.UserMap map)
	{
		CalculateHash(map);

		var prevMap = LoadFrom(slotNumber);
		if (prevMap != null && prevMap.Hash == map.Hash)
		{
			map.LastLikeCount = prevMap.LikeCount;
			map.LastDislikeCount = prevMap.DislikeCount;
			map.LastPlayCount = prevMap.PlayCount;
			map.LastClearCount = prevMap.ClearCount;
		}

		int refAccLikeCount = map.LikeCount - map.LastLikeCount;
		if (refAccLikeCount > 0)
			Debug.LogFormat("Acc Like Count {0} -> {1}",
				Storage.AccLikeCount, Storage.AccLikeCount + refAccLikeCount);

		Storage.AccLikeCount += refAccLikeCount;
		Storage.UserMaps.AddOrUpdate(slotNumber, map);
		StorageModule.SaveAll();
	}

	public LodeRunner.Common.UserMap LoadFrom(int slotNumber)
	{
		return Storage.UserMaps.GetOrDefault(slotNumber);
	}

	/// <summary>
	/// Removes the map only from Storage.UserMaps and, unlike SaveTo, calls no StorageModule save.
	/// </summary>
	public bool Delete(int slotNumber)
	{
		var map = LoadFrom(slotNumber);
		if (map != null)
		{
			Storage.UserMaps.Remove(slotNumber);
			return true;
		}
		return false;
	}

	public int GetUploadedUserMapCount()
	{
		int count = 0;
		for (int i = 0; i < 20; ++i)
		{
			var map = LoadFrom(i + 1);
			if (map != null && map.IsUploaded)
				count += 1;
		}
		return count;
	}


	public class UploadRequest : SuccessRequestBase
	{
		public int SlotNumber;
	}

	/// <summary>
	/// Fails without contacting the server when the slot is empty or the map is not clearable.
	/// After a server success the map is marked uploaded and saved immediately.
	/// </summary>
	[RequestHandler]
	IEnumerator UploadChore(UploadRequest req)
	{
		var map = this.LoadFrom(req.SlotNumber);
		if (map == null)
		{
			Debug.Log("UserMapStorageModule.UploadChore(): Empty slotnumber: " + req.SlotNumber);
			req.ReplyResult(false);
			yield break;
		}
		if (!map.IsClearable)
		{
			Debug.LogError("UserMapStorageModule.UploadChore(): Unclearable map: " + req.SlotNumber);
			req.ReplyResult(false);
			yield break;
		}

		var serverReq = new UploadSlotReq();
		serverReq.SlotNumber = req.SlotNumber;
		serverReq.Map = map;
		yield return WaitFor.Reply(serverReq, "ToServer");

		if (serverReq.Success)
		{
			map.IsUploaded = true;
			StorageModule.SaveAllNow();
		}

		req.ReplyResult(serverReq.Success);
	}


	public class DownloadRequest : SuccessRequestBase
	{
		public int SlotNumber;
	}

	[RequestHandler]
	IEnumerator DownloadChore(DownloadRequest req)
	{
		var serverReq = new DownloadSlotReq();
		serverReq.SlotNumber = req.SlotNumber;
		yield return WaitFor.Reply(serverReq, "ToServer");
		if (!serverReq.Success)
		{
			req.ReplyResult(false);
			yield break;
		}

		// 로컬의 Hash와 다른 경우에는 Data가 필요하다.
		var prevMap = this.LoadFrom(serverReq.SlotNumber);
		// Example: when the local hash equals the server hash and the local data is non-empty,
		// needUpdate is false and no HTTP fetch happens.
		bool needUpdate = prevMap == null || prevMap.Data.IsNullOrEmpty() || prevMap.Hash != serverReq.Map.Hash;
		if (needUpdate && serverReq.Map.Data.IsNullOrEmpty())
		{
			var s3Req = new HttpModule.LoadRequest();
			s3Req.WebPath = serverReq.DataUrl;
			yield return WaitFor.Reply(s3Req);
			if (!s3Req.Success)
			{
				req.ReplyResult(false);
				yield break;
			}
			serverReq.Map.Data = s3Req.UTF8StringData;
		}
		else if (!needUpdate)
		{
			// Only an unchanged local copy is reused; data carried in the server's reply is kept.
			serverReq.Map.Data = prevMap.Data;
		}

		serverReq.Map.IsUploaded = true;
		// SaveTo rehashes the data, and if the hash matches the stored map it carries that map's
		// counts into the Last fields.
		this.SaveTo(serverReq.SlotNumber, serverReq.Map);

		req.ReplyResult(true);
	}


	public class DeleteRequest : SuccessRequestBase
	{
		public int SlotNumber;
		public bool KeepLocalData;
	}

	[RequestHandler]
	IEnumerator DeleteChore(DeleteRequest req)
	{
		var serverReq = new DeleteSlotReq();
		serverReq.SlotNumber = req.SlotNumber;

		yield return WaitFor.Reply(serverReq, "ToServer");

		// Local data changes only after the server confirms. With KeepLocalData the map is kept
		// but loses its uploaded mark.
		if (serverReq.Success)
		{
			if (req.KeepLocalData)
			{
				var map = this.LoadFrom(req.SlotNumber);
				if (map != null)
				{
					map.IsUploaded = false;
					StorageModule.SaveAllNow();
				}
			}
			else
				this.Delete(req.SlotNumber);
		}

		req.ReplyResult(serverReq.Success);
	}

	public
	class DownloadAllRequest : SuccessRequestBase
	{
	}

	[RequestHandler]
	IEnumerator DownloadAllChore(DownloadAllRequest req)
	{
		var stateReq = new GetSlotStatesReq();
		yield return WaitFor.Reply(stateReq, "ToServer");
		if (!stateReq.Success)
		{
			req.ReplyResult(false);
			yield break;
		}

		for (int i = 0; i < stateReq.SlotStates.Count; ++i)
		{
			var state = stateReq.SlotStates[i];
			ServerSlotStates[i] = state;

			// A slot that is empty on the server clears the local uploaded mark but keeps the
			// local map.
			if (state.IsEmpty)
			{
				var localMap = this.LoadFrom(i + 1);
				if (localMap != null && localMap.IsUploaded)
				{
					localMap.IsUploaded = false;
					StorageModule.SaveAll();
				}
				continue;
			}

			var req2 = new DownloadRequest();
			req2.SlotNumber = i + 1;
			// Each non-empty slot goes through a DownloadRequest in turn. The first failure ends
			// the loop, and slots downloaded before it stay saved.
			yield return WaitFor.Reply(req2);
			if (!req2.Success)
			{
				req.ReplyResult(false);
				yield break;
			}
		}

		req.ReplyResult(true);
	}


	public class FetchDailyMapRequest : SuccessRequestBase
	{
		public List<LodeRunner.Common.UserMap> DailyMap;
	}

	[RequestHandler]
	IEnumerator FetchDailyMapChore(FetchDailyMapRequest req)
	{
		var serverReq = new FetchDailyMapReq();
		yield return WaitFor.Reply(serverReq, "ToServer");
		if (!serverReq.Success)
		{
			req.ReplyResult(false);
			yield break;
		}

		// Missing data is fetched from the URL at the same index. DailyMap is replaced only after
		// every map has its data.
		for (int i = 0; i < serverReq.UserMaps.Count; ++i)
		{
			var userMap = serverReq.UserMaps[i];
			if (userMap.Data.IsNullOrEmpty())
			{
				var s3Req = new HttpModule.LoadRequest();
				s3Req.WebPath = serverReq.UserMapUrls[i];
				yield return WaitFor.Reply(s3Req);
				if (!s3Req.Success)
				{
					req.ReplyResult(false);
					yield break;
				}
				userMap.Data = s3Req.UTF8StringData;
			}
		}

		this.DailyMap = serverReq.UserMaps;
		req.DailyMap = this.DailyMap;

		req.ReplyResult(true);
	}


	public class FetchRandomMapRequest : SuccessRequestBase
	{
		public LodeRunner.Common.UserMap UserMap;
	}

	[RequestHandler]
	IEnumerator FetchRandomMapChore(FetchRandomMapRequest req)
	{
		var serverReq = new FetchRandomMapReq();
		yield return WaitFor.Reply(serverReq, "ToServer");
		if (!serverReq.Success)
		{
			req.ReplyResult(false);
			yield break;
		}

		// A null map in a successful reply is passed back as a success.
		if (serverReq.UserMap != null && serverReq.UserMap.Data.IsNullOrEmpty())
		{
			var s3Req = new HttpModule.LoadRequest();
			s3Req.WebPath = serverReq.UserMapUrl;
			yield return WaitFor.Reply(s3Req);
			if (!s3Req.Success)
			{
				req.ReplyResult(false);
				yield break;
			}
			serverReq.UserMap.Data = s3Req.UTF8StringData;
		}

		req.UserMap = serverReq.UserMap;
		req.ReplyResult(true);
	}

	public class ReportPlayResultRequest : SuccessRequestBase
	{
		public LodeRunner.Common.UserMap Usermap;
		public int Value;
		public bool IsCleared;
	}

	[RequestHandler]
	IEnumerator ReportPlayResultChore(ReportPlayResultRequest req)
	{
		// A zero UserMapId is rejected before any server call.
		if (req.Usermap.UserMapId == 0)
		{
			Debug.LogError("UserMapStorageModule.ReportPlayResultChore(): req.UserMap is not daily map: " + req.Usermap.UserMapId);
			req.ReplyResult(false);
			yield break;
		}

		var serverReq = new ReportUserMapPlayReq();
		serverReq.UserMapId = req.Usermap.UserMapId;
		serverReq.Value = req.Value;
		serverReq.IsCleared = req.IsCleared;
		
		yield return WaitFor.Reply(serverReq, "ToServer");

		req.ReplyResult(serverReq.Success);
	}

	private void CalculateHash(LodeRunner.Common.UserMap map)
	{
		// Encoding.UTF8.GetBytes throws on a null Data string.
		map.Hash = (HashValue128)murmur.ComputeHash(Encoding.UTF8.GetBytes(map.Data));
	}
}}
