/*
 * Downloads content packs into the app's persistent data folder and keeps track of them by name.
 * RequestHandler takes each LoadRequest. If the pack is already in DLCs, it replies at once. If
 * the pack is still loading, it queues the request on that pack's LoadingChore. Otherwise it
 * creates a LoadedDLC entry and a new chore. The chore fetches List.txt through HttpModule, parses
 * it into a file list, downloads each file, writes a Download.done marker and then replies to
 * every queued request. LoadingFinished then removes the chore from loadings and removes a failed
 * pack from DLCs, so a later request starts a fresh attempt.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Melvezo
{
	public class DLCModule : Module
	{
		/// <summary>
		/// DLCName is the key into both DLCs and loadings. SourceWebPath is the base URL that
		/// List.txt and every content file path are appended to.
		/// </summary>
		public class LoadRequest : RequestBase
		{
			public string	DLCName;
			public string	SourceWebPath;

			[Reply]
			public bool		Success;
			[Reply]
			public LoadedDLC	DLC;
		}

		/// <summary>
		/// A pack counts as present as soon as RequestHandler adds it, while its State is still
		/// Loading, so a hit here does not mean loading has finished.
		/// </summary>
		public class IsLoadedQuery : QueryBase
		{
			public string	DLCName;
			public LoadedDLC	DLC;
		}

		/// <summary>
		/// CurrentFileSequence is 1-based. DownloadedSize is cumulative across all files of the
		/// pack, not per file, and the message is dispatched with the pack name as filter.
		/// </summary>
		public class DownloadProgress : MessageBase
		{
			public LoadedDLC	DLC;
			public int		CurrentFileSequence;
			public int		TotalFileCount;
			public int		DownloadedSize;
			public int		TotalSize;
		}

		public class Loaded : MessageBase
		{
			public bool			Success;
			public LoadedDLC	DLC;
		}

		public string	BaseFolder = "DLC";

		/// <summary>
		/// Entries are added when a load starts and stay after success. LoadingFinished removes
		/// failed ones.
		/// </summary>
		public Dictionary<string, LoadedDLC>	DLCs = new Dictionary<string, LoadedDLC>();

		/// <summary>
		/// Loading chores that are still running, keyed by pack name, so that concurrent requests
		/// for one pack share a single download.
		/// </summary>
		private Dictionary<string, LoadingChore>	loadings = new Dictionary<string, LoadingChore>();

		public string BasePath
		{
			get { return UnityPath.PlatformCombine(Application.persistentDataPath, BaseFolder); }
		}

		public override void OnRegistered()
		{
		}

		public override void OnUnregistering()
		{
		}

		/// <summary>
		/// Returns null when no BundleModule is registered. For a platform string P, the pack is
		/// named "Bundles-P" and fetched from webPath combined with P. BundleModule.BasePath is set
		/// to "DLC/Bundles-P", a relative path that only matches BasePath while BaseFolder keeps
		/// its default "DLC".
		/// </summary>
		public static LoadRequest MakeBundleLoadRequest(string webPath)
		{
			BundleModule	bm = GameSystem.FindModule<BundleModule>();
			if(bm == null)
			{
				Debug.LogError("DLCModule.MakeBundleLoadRequest(): No Bundle Module.");
				return null;
			}

			string	bversion = BundleModule.PlatformString();
			string	dlcName = "Bundles-" + bversion;

			bm.BasePath = "DLC/" + dlcName;

			return new LoadRequest { DLCName = dlcName,
									SourceWebPath = PathEx.WebCombine(webPath, bversion) };
		}

		[Handler]
		void Handler(IsLoadedQuery query)
		{
			LoadedDLC	dlc = DLCs.GetOrDefault(query.DLCName);
			if(dlc != null)
			{
				query.DLC = dlc;
				query.Success = true;
			}
		}

		[RequestHandler]
		void RequestHandler(LoadRequest req)
		{
			LoadingChore	loading = loadings.GetOrDefault(req.DLCName);
			if(loading != null)
			{
				// A second request for the same name with a different source is rejected, and the
				// running download continues unchanged for the first source.
				if(loading.DLC.SourceWebPath != req.SourceWebPath)
				{
					Debug.LogError("DLCModule.RequestHandler(LoadRequest): SourcePath is different: " + req.DLCName + " / " + req.SourceWebPath + " / " + loading.DLC.SourceWebPath);

					req.Success = false;
					req.Reply();
					return;
				}

				loading.AddRequest(req);
			}
			else
			{
				// With no chore running, an entry still in DLCs has finished loading successfully,
				// because failed entries are removed in LoadingFinished.
				LoadedDLC	dlc = DLCs.GetOrDefault(req.DLCName);
				if(dlc != null)
				{
					req.Success = true;
					req.DLC = dlc;
					req.Reply();
				}
				else
				{
					DLCDef	def = new DLCDef();
					def.Name = req.DLCName;
					def.Path = UnityPath.PlatformCombine(BasePath, req.DLCName);

					dlc = new LoadedDLC();
					dlc.Def = def;
					dlc.Meta = new DLCMetaFile(def);
					dlc.SourceWebPath = req.SourceWebPath;
					dlc.State = LoadedDLC.LoadState.Loading;

					// The entry is added before loading so that later requests and queries see the
					// pack. The earlier lookups ensure Add never meets an existing key.
					DLCs.Add(dlc.Def.Name, dlc);

					loading = new LoadingChore(dlc, req);
					loading.OnFinished += LoadingFinished;

					loadings.Add(dlc.Def.Name, loading);
					loading.Execute();
				}
			}
		}

		/// <summary>
		/// A failed pack is removed from DLCs so that the next LoadRequest for it starts over
		/// instead of replying with the failed entry.
		/// </summary>
		private void LoadingFinished(Chore chore)
		{
			LoadingChore	loading = chore as LoadingChore;

			if(loading.DLC.IsLoaded == false)
			{
				DLCs.Remove(loading.DLC.Def.Name);
			}

			loadings.Remove(loading.DLC.Def.Name);
		}

		/// <summary>
		/// Runs one pack load and collects every request for that pack. They are all answered
		/// together in Finish.
		/// </summary>
		private class LoadingChore : ChoreBase
		{
			public LoadedDLC					DLC;

			List<LoadRequest>	requests = new List<LoadRequest>();
			DownloadProgress	progressMsg = new DownloadProgress();

			/// <summary>
			/// Written into the pack folder only after every listed file downloads. Its presence
			/// marks the contents as complete.
			/// </summary>
			const string	DOWNLOADED_FILENAME = "Download.done";

			public LoadingChore(LoadedDLC dlc, LoadRequest req)
			{
				this.DLC = dlc;
				requests.Add(req);
			}

			public override IEnumerator Start()
			{
				// WriteCache is false so that HttpModule does not overwrite the saved list. This
				// chore writes it itself after clearing the marker. FallbackToCache lets an
				// offline start use the saved list.
				HttpModule.LoadRequest	listReq = new HttpModule.LoadRequest { WebPath = PathEx.WebCombine(DLC.SourceWebPath, "List.txt"), LocalCachePath = DLC.Meta.Path, WriteCache = false, FallbackToCache = true };
				yield return WaitFor.Reply(listReq);

				// Web means the list changed, so all files are fetched again. LatestCache means
				// the list is unchanged, and files are downloaded only if the marker is missing.
				// OfflineCache is accepted only with the marker and ends as Loaded rather than
				// LoadedUpToDate.
				switch(listReq.LoadSource)
				{
					case LoadSource.Web:
						// Deleting the marker before saving the new list means an interrupted
						// download leaves a list without a marker, so the next LatestCache pass
						// downloads again.
						SetDownloadedMark(false);
						FileEx.WriteAllBytes(listReq.LocalCachePath, listReq.Data);
						IOSDeviceEx.SetNoBackupFlag(listReq.LocalCachePath);

						if(ParseList(listReq.UTF8StringData) == false)
						{
							Finish(LoadedDLC.LoadState.Failed);
							yield break;
						}

						// The nested enumerator cannot return a value, so its result comes back
						// through downloadContentsSuccess.
						yield return DownloadContents();
						if(downloadContentsSuccess == false)
						{
							Finish(LoadedDLC.LoadState.Failed);
							yield break;
						}

						Finish(LoadedDLC.LoadState.LoadedUpToDate);
						break;

					case LoadSource.LatestCache:
						if(ParseList(listReq.UTF8StringData) == false)
						{
							Finish(LoadedDLC.LoadState.Failed);
							yield break;
						}

						if(GetDownloadedMark() == false)
						{
							yield return DownloadContents();
							if(downloadContentsSuccess == false)
							{
								Finish(LoadedDLC.LoadState.Failed);
								yield break;
							}
						}

						Finish(LoadedDLC.LoadState.LoadedUpToDate);
						break;

					case LoadSource.OfflineCache:
						if(ParseList(listReq.UTF8StringData) == false)
						{
							Finish(LoadedDLC.LoadState.Failed);
							yield break;
						}

						if(GetDownloadedMark() == false)
						{
							Finish(LoadedDLC.LoadState.Failed);
							yield break;
						}

						Finish(LoadedDLC.LoadState.Loaded);
						break;

					case LoadSource.None:
						Finish(LoadedDLC.LoadState.Failed);
						break;
				}
			}

			public void AddRequest(LoadRequest req)
			{
				requests.Add(req);
			}

			/// <summary>
			/// Set by DownloadContents and read by Start and OnProgress. downloadedFileSize counts
			/// the bytes of files that have completed.
			/// </summary>
			bool				downloadContentsSuccess;
			int					downloadedFileSize;

			/// <summary>
			/// Downloads files one at a time in list order. The first failure stops the loop and
			/// leaves the success flag false and the marker unwritten.
			/// </summary>
			private IEnumerator DownloadContents()
			{
				downloadContentsSuccess = false;
				downloadedFileSize = 0;

				progressMsg.DLC = DLC;
				progressMsg.TotalFileCount = DLC.Meta.Files.Count;
				progressMsg.TotalSize = DLC.TotalSize;

				List<DLCMetaFile.ContentFile>	files = DLC.Meta.Files;

				for(int i = 0; i < files.Count; i++)
				{
					progressMsg.CurrentFileSequence = i + 1;
					progressMsg.DownloadedSize = downloadedFileSize;
					progressMsg.Dispatch(DLC.Def.Name);

					DLCMetaFile.ContentFile	f = files[i];

					// Timeout is size/30/1024 seconds with integer division, at least 60. For a
					// 6,291,456-byte file that gives 204 seconds. For a 1,048,576-byte file it
					// gives 34, raised to 60.
					HttpModule.DownloadRequest	req =
							new HttpModule.DownloadRequest
							{
								LocalPath = f.FullPath,
								WebPath = PathEx.WebCombine(DLC.SourceWebPath, f.Path),
								OnProgress = OnProgress,
								TimeoutSecond = Mathf.Max(60, f.Size / 30 / 1024)		// 30KB/sec., at least 60sec.
							};

					yield return WaitFor.Reply(req);
					if(req.Success == false)
					{
						Debug.LogError("LoadingChore.DownloadContents(): Connection Failed: " + f.FullPath);
						yield break;
					}

					// When HttpModule keeps an up-to-date local file, Size comes from the HEAD
					// Content-Length. A mismatch with the listed size fails the whole load.
					if(req.Size != f.Size)
					{
						Debug.LogError("LoadingChore.DownloadContents(): Size Mismatch: " + f.FullPath + " / " + req.Size + " / " + f.Size);
						yield break;
					}

					IOSDeviceEx.SetNoBackupFlag(req.LocalPath);

					downloadedFileSize += req.Size;
				}

				SetDownloadedMark(true);

				downloadContentsSuccess = true;
			}

			/// <summary>
			/// downloaded counts bytes of the current file only. With 300,000 bytes already
			/// finished and 50,000 received of the current file, the message reports 350,000.
			/// </summary>
			void OnProgress(HttpModule.DownloadRequest downloadRequest, int downloaded, int fileSize)
			{
				progressMsg.DownloadedSize = downloadedFileSize + downloaded;
				progressMsg.Dispatch(DLC.Def.Name);
			}

			/// <summary>
			/// Recomputes TotalSize from the parsed list. It returns false if parsing fails, if any
			/// entry resolves outside the pack folder, or if the list is empty.
			/// </summary>
			private bool ParseList(string listContent)
			{
				if(DLC.Meta.Parse(listContent) == false)
					return false;

				DLC.TotalSize = 0;
				List<DLCMetaFile.ContentFile>	files = DLC.Meta.Files;
				for (int i = 0; i < files.Count; i++)
				{
					if(IsInsideDLCFolder(files[i].FullPath) == false)
					{
						Debug.LogError("LoadingChore.ParseList(): Path outside of DLC folder: " + files[i].Path);
						return false;
					}

					DLC.TotalSize += files[i].Size;
				}

				return files.Count > 0;
			}

			/// <summary>
			/// Both paths are made absolute, which resolves "..", and the root gets exactly one
			/// trailing separator. Because of that separator, a sibling folder named like the pack
			/// plus extra characters does not match.
			/// </summary>
			private bool IsInsideDLCFolder(string path)
			{
				if(string.IsNullOrEmpty(path))
					return false;

				string	root = System.IO.Path.GetFullPath(DLC.Def.Path).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
				string	full = System.IO.Path.GetFullPath(path);

				return full.StartsWith(root, System.StringComparison.Ordinal);
			}

			/// <summary>
			/// Success follows DLC.IsLoaded for the given state. Every queued request is answered
			/// and the list is cleared before the Loaded message goes out.
			/// </summary>
			void Finish(LoadedDLC.LoadState state)
			{
				DLC.State = state;
				bool	Success = DLC.IsLoaded;

				for(int i = 0; i < requests.Count; i++)
				{
					LoadRequest	req = requests[i];
					req.Success = Success;
					req.DLC = DLC;
					req.Reply();
				}
				requests.Clear();

				Loaded	loaded = new Loaded();
				loaded.Success = Success;
				loaded.DLC = DLC;
				loaded.Dispatch(DLC.Def.Name);
			}

			private void SetDownloadedMark(bool set)
			{
				string	downloadedMarkPath = GetDownloadeFilePath();

				if(set == true)
				{
					FileEx.WriteAllText(downloadedMarkPath, "Done.");
					IOSDeviceEx.SetNoBackupFlag(downloadedMarkPath);
				}
				else
					FileEx.Delete(downloadedMarkPath);
			}

			private bool GetDownloadedMark()
			{
				return System.IO.File.Exists(GetDownloadeFilePath());
			}

			private string GetDownloadeFilePath()
			{
				return UnityPath.PlatformCombine(DLC.Def.Path, DOWNLOADED_FILENAME);
			}
		}
	}
}
