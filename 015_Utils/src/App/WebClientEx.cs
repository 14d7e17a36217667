using System;
using System.Net;

namespace Utils
{
	/// <summary>WebClient with a request timeout and a one-call text download.</summary>
	public class WebClientEx : WebClient
	{
		/// <summary>Request timeout in milliseconds.</summary>
		public int Timeout { get; set; } = 30000;

		protected override WebRequest GetWebRequest(Uri address)
		{
			var req = base.GetWebRequest(address);
			if (req != null)
				req.Timeout = Timeout;
			return req;
		}

		/// <summary>Downloads the text at url, sending userAgent; false (and result null) on any failure.</summary>
		public bool GetFile(out string result, string url, string userAgent)
		{
			result = null;
			try
			{
				if (!userAgent.IsNullOrEmpty())
					Headers[HttpRequestHeader.UserAgent] = userAgent;
				result = DownloadString(url);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
