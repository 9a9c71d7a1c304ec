/*
 * Serves HTTP work for other modules through BestHTTP, each request in its own chore or coroutine.
 * DownloadRequest writes a remote file to a local path. LoadRequest returns bytes in memory with
 * an optional cache file. HeadRequest returns only size and modification time. Download and load
 * both compare the local file's last-write time with the server's Last-Modified header from a HEAD
 * request, and they skip the GET when the local copy is not older. After a download, the file's
 * write time is set to the server value so that the next comparison lines up. GET progress goes to
 * the caller's callback and to one shared static DownloadProgress message.
 */
using System;
using System.IO;
using System.Collections;
using UnityEngine;

namespace Melvezo
{
	public class HttpModule : Module
	{
		public class HeadRequest : RequestBase
		{
			public string	WebPath;

			[Reply]
			public bool		Success;
			[Reply]
			public int		Size;
			[Reply]
			public DateTime	Timestamp;
		}

		/// <summary>
		/// Success is true for both a fresh GET and an up-to-date local file. Setting LocalAsCache
		/// to false skips the time check and always downloads.
		/// </summary>
		public class DownloadRequest : RequestBase
		{
			public string	WebPath;
			public string	LocalPath;
			public Action<DownloadRequest, int, int>	OnProgress;
			public bool		LocalAsCache = true;
			public int		TimeoutSecond = 60;

			[Reply]
			public LoadSource	LoadSource;
			[Reply]
			public int		Size;

			public bool Success { get { return LoadSource != LoadSource.None; } }
			public bool FromCache { get { return LoadSource == LoadSource.LatestCache || LoadSource == LoadSource.OfflineCache; } }
		}

		/// <summary>
		/// With FallbackToCache set, a failed HEAD or GET still succeeds as OfflineCache if the
		/// cache file exists. FinishLoadRequest sets Data to null after calling Reply.
		/// </summary>
		public class LoadRequest : RequestBase
		{
			public string	WebPath;
			public string	LocalCachePath;
			public bool		WriteCache = true;
			public bool		FallbackToCache;
			public Action<LoadRequest, int, int>	OnProgress;

			[Reply]
			public LoadSource	LoadSource;
			[Reply]
			public byte[]	Data;

			public bool Success { get { return LoadSource != LoadSource.None; } }
			public bool FromCache { get { return LoadSource == LoadSource.LatestCache || LoadSource == LoadSource.OfflineCache; } }
			/// <summary>
			/// Decodes Data again on every access.
			/// </summary>
			public string	UTF8StringData { get { return System.Text.Encoding.UTF8.GetString(Data); } }
			public string	ASCIIStringData { get { return System.Text.Encoding.ASCII.GetString(Data); } }
		}

		public class DownloadProgress : MessageBase
		{
			public string	WebPath;
			public int		TotalSize;
			public int		DownloadedSize;
		}

		/// <summary>
		/// Allowed clock difference. A local time T against a server time of T+1s counts as
		/// current, because T+2s ≥ T+1s. A server time of T+3s triggers a download.
		/// </summary>
		private const int	MARGIN_SECOND = 2;

		public HttpModule()
		{
		}

		public override void Update()
		{
		}

		public override void OnRegistered()
		{
		}

		public override void OnUnregistering()
		{
		}

		/// <summary>
		/// Answers each DownloadRequest exactly once, through FinishDownloadRequest.
		/// </summary>
		private class DownloadChore : ChoreBase
		{
			private DownloadRequest	req;

			public DownloadChore(DownloadRequest req_)
			{
				req = req_;
			}

			public override IEnumerator Start()
			{
				if(req.WebPath.IsNullOrEmpty() || req.LocalPath.IsNullOrEmpty())
				{
					Debug.LogError("HttpModule.Handler(DownloadRequest): Path Invalid! WebPath: " + req.WebPath + " / LocalPath:" + req.LocalPath);

					FinishDownloadRequest(LoadSource.None);
					yield break;
				}

				// ----------------------------------------------------------------
				// Check file modified time
				// ----------------------------------------------------------------
				bool	localFileExist = false;
				DateTime	localTime = DateTime.MinValue;
				DateTime	webTime = DateTime.MinValue;

				// The server is only asked for a timestamp when a local copy may be reused.
				if(req.LocalAsCache && File.Exists(req.LocalPath))
				{
					localFileExist = true;
					localTime = File.GetLastWriteTimeUtc(req.LocalPath);
				}

				Uri					uri = new Uri(req.WebPath);

				if(localFileExist == true)
				{
					BestHTTP.HTTPRequest	headRequest = new BestHTTP.HTTPRequest(uri, BestHTTP.HTTPMethods.Head);
					headRequest.SetDisableCache(true);
					headRequest.ConnectTimeout = TimeSpan.FromSeconds(10);

					ChoreSignalHTTP		headWait = WaitFor.Http(headRequest);
					yield return headWait;

					// A failed HEAD fails the request even though a local file exists. Downloads
					// have no offline fallback.
					if(headWait.Response.StatusCodeOK() == false || headRequest.Exception != null)
					{
						FinishDownloadRequest(LoadSource.None);
						yield break;
					}

					webTime = headWait.Response.GetLastModified();
					// Content-Length is recorded so that a LatestCache reply still reports the
					// file size.
					req.Size = headWait.Response.GetContentLength();

					if(localTime + TimeSpan.FromSeconds(MARGIN_SECOND) >= webTime)
					{
						FinishDownloadRequest(LoadSource.LatestCache);
						yield break;
					}
				}

				// ----------------------------------------------------------------
				// Get Data
				// ----------------------------------------------------------------
				BestHTTP.HTTPRequest	getRequest = new BestHTTP.HTTPRequest(uri, BestHTTP.HTTPMethods.Get);
				// Only the GET uses the caller's timeout. The HEAD above has a fixed 10-second
				// connect timeout.
				getRequest.Timeout = TimeSpan.FromSeconds(req.TimeoutSecond);
				getRequest.SetDisableCache(true);
				getRequest.OnProgress = OnProgress;

				ChoreSignalHTTP		getWait = WaitFor.Http(getRequest);
				yield return getWait;

				if(getWait.Response.StatusCodeOK() == false || getRequest.Exception != null)
				{
					FinishDownloadRequest(LoadSource.None);
					yield break;
				}

				FileEx.WriteAllBytes(req.LocalPath, getWait.Response.Data);
				req.Size = getWait.Response.Data.Length;

				webTime = getWait.Response.GetLastModified();

				// Stamping the server's Last-Modified onto the file makes the next HEAD comparison
				// treat it as current. A failure here is only logged, and the download still
				// reports Web.
				try
				{
					File.SetLastWriteTimeUtc(req.LocalPath, webTime);
				}
				catch(Exception e)
				{
					Debug.LogError("LocalPath: " + req.LocalPath + " / Time: " + webTime + " / Exist: " + File.Exists(req.LocalPath));
					Debug.LogError("HttpModule.Handler(DownloadRequest): " + e.Message);
				}

				FinishDownloadRequest(LoadSource.Web);
			}

			/// <summary>
			/// The same bytes are reported to the request's own callback and broadcast with a null
			/// filter.
			/// </summary>
			private void OnProgress(BestHTTP.HTTPRequest originalRequest, int downloaded, int fileSize)
			{
				if(req.OnProgress != null)
				{
					req.OnProgress(req, downloaded, fileSize);
				}

				HttpModule.progressMsg.WebPath = originalRequest.Uri.AbsoluteUri;
				HttpModule.progressMsg.TotalSize = fileSize;
				HttpModule.progressMsg.DownloadedSize = downloaded;
				HttpModule.progressMsg.Dispatch(null);
			}

			private void FinishDownloadRequest(LoadSource loadSource)
			{
				req.LoadSource = loadSource;
				req.Reply();
			}
		}
		/// <summary>
		/// Unlike DownloadChore, the cache path is optional here. Without one, the data always
		/// comes from a GET.
		/// </summary>
		private class LoadChore : ChoreBase
		{
			private LoadRequest	req;

			public LoadChore(LoadRequest req_)
			{
				req = req_;
			}

			public override IEnumerator Start()
			{
				// ----------------------------------------------------------------
				// Check file modified time
				// ----------------------------------------------------------------
				bool	cacheExist = false;
				DateTime	cacheTime = DateTime.MinValue;

				if(req.LocalCachePath.IsNullOrEmpty() == false && File.Exists(req.LocalCachePath))
				{
					cacheExist = true;
					cacheTime = File.GetLastWriteTimeUtc(req.LocalCachePath);
				}

				Uri					uri = new Uri(req.WebPath);

				if(cacheExist == true)
				{
					BestHTTP.HTTPRequest	headRequest = new BestHTTP.HTTPRequest(uri, BestHTTP.HTTPMethods.Head);
					headRequest.SetDisableCache(true);

					ChoreSignalHTTP		headWait = WaitFor.Http(headRequest);
					yield return headWait;

					if(headWait.Response.StatusCodeOK() == false || headRequest.Exception != null)
					{
						FinishLoadRequest(LoadSource.None);
						yield break;
					}

					DateTime	webTime = headWait.Response.GetLastModified();

					// The cache is treated as current by the same margin rule as downloads and is
					// read back into Data.
					if(cacheTime + TimeSpan.FromSeconds(MARGIN_SECOND) >= webTime)
					{
						req.Data = File.ReadAllBytes(req.LocalCachePath);
						FinishLoadRequest(LoadSource.LatestCache);
						yield break;
					}
				}

				// ----------------------------------------------------------------
				// Get Data
				// ----------------------------------------------------------------
				BestHTTP.HTTPRequest	getRequest = new BestHTTP.HTTPRequest(uri, BestHTTP.HTTPMethods.Get);
				getRequest.SetDisableCache(false);		// for if-modified-since
				getRequest.OnProgress = OnProgress;

				ChoreSignalHTTP		getWait = WaitFor.Http(getRequest);
				yield return getWait;

				if(getWait.Response.StatusCodeOK() == false || getRequest.Exception != null)
				{
					FinishLoadRequest(LoadSource.None);
					yield break;
				}

				req.Data = getWait.Response.Data;

				// The cache file is written only from a fresh GET. It keeps its local write time,
				// not the server's.
				if(req.WriteCache == true && req.LocalCachePath.IsNullOrEmpty() == false)
					FileEx.WriteAllBytes(req.LocalCachePath, req.Data);

				FinishLoadRequest(LoadSource.Web);
			}

			private void OnProgress(BestHTTP.HTTPRequest originalRequest, int downloaded, int fileSize)
			{
				if(req.OnProgress != null)
				{
					req.OnProgress(req, downloaded, fileSize);
				}

				HttpModule.progressMsg.WebPath = originalRequest.Uri.AbsoluteUri;
				HttpModule.progressMsg.TotalSize = fileSize;
				HttpModule.progressMsg.DownloadedSize = downloaded;
				HttpModule.progressMsg.Dispatch(null);
			}

			private void FinishLoadRequest(LoadSource loadSource)
			{
				req.LoadSource = loadSource;

				// Any failure, from HEAD or GET, is replaced by the cached bytes when fallback is
				// allowed and the cache file exists.
				if(req.Success == false && req.FallbackToCache == true)
				{
					if(req.LocalCachePath.IsNullOrEmpty() == false && File.Exists(req.LocalCachePath))
					{
						req.Data = File.ReadAllBytes(req.LocalCachePath);
						req.LoadSource = LoadSource.OfflineCache;
					}
				}

				req.Reply();
				req.Data = null;
			}
		}

		/// <summary>
		/// Shared by every chore and dispatched with a null filter, so its fields always describe
		/// the most recent progress callback.
		/// </summary>
		private static DownloadProgress	progressMsg = new DownloadProgress();

		[RequestHandler]
		private void Handler(DownloadRequest req)
		{
			DownloadChore	downloader = new DownloadChore(req);
			downloader.Execute();
		}

		[RequestHandler]
		private void Handler(LoadRequest req)
		{
			LoadChore	loader = new LoadChore(req);
			loader.Execute();
		}

		/// <summary>
		/// Runs as a coroutine handler without a chore. It replies once on every path.
		/// </summary>
		[RequestHandler]
		private IEnumerator Handler_HeadRequest(HeadRequest req)
		{
			if(req.WebPath.IsNullOrEmpty())
			{
				Debug.LogError("HttpModule.Handler_HeadRequest(): Path Invalid! WebPath: " + req.WebPath);

				req.Success = false;
				req.Reply();

				yield break;
			}

			Uri	uri = new Uri(req.WebPath);
			BestHTTP.HTTPRequest	headRequest = new BestHTTP.HTTPRequest(uri, BestHTTP.HTTPMethods.Head);
			headRequest.SetDisableCache(true);

			ChoreSignalHTTP		w = WaitFor.Http(headRequest);
			yield return w;

			if(w.Response.StatusCodeOK() == false || w.Request.Exception != null)
			{
				req.Success = false;
				req.Reply();

				yield break;
			}

			req.Success = true;
			req.Size = w.Response.GetContentLength();
			req.Timestamp = w.Response.GetLastModified();
			req.Reply();
		}
	}
}
