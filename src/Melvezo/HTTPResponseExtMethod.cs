using System;
using System.Globalization;
using BestHTTP;

namespace Melvezo {
	/// <summary>
	/// Null-safe reads of an HTTP response (a missing response counts as a failure).
	/// </summary>
	public static class HTTPResponseExtMethod {
		/// <summary>
		/// True for a 2xx status.
		/// </summary>
		public static bool StatusCodeOK(this HTTPResponse response) {
			return response != null && response.StatusCode >= 200 && response.StatusCode < 300;
		}

		/// <summary>
		/// The Last-Modified header as UTC, or DateTime.MinValue.
		/// </summary>
		public static DateTime GetLastModified(this HTTPResponse response) {
			string value = response == null ? null : response.GetFirstHeaderValue("last-modified");
			DateTime time;
			if (value != null && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out time))
				return time;
			return DateTime.MinValue;
		}

		/// <summary>
		/// The Content-Length header, or 0.
		/// </summary>
		public static int GetContentLength(this HTTPResponse response) {
			string value = response == null ? null : response.GetFirstHeaderValue("content-length");
			int length;
			if (value != null && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out length))
				return length;
			return 0;
		}
	}
}
