/*
 * Makes every HTTP request from this WebClient use one shared cookie container, so cookies placed
 * in it beforehand are sent and cookies set by responses are kept.
 */
using System;
using System.Net;

namespace WexInstallerUpdater
{
	class CookieAwareWebClient : WebClient
	{
		private CookieContainer _cookieContainer;

		public CookieContainer CookieContainer
		{
			set { _cookieContainer = value; }
		}

		public CookieAwareWebClient()
		{
			this._cookieContainer = new CookieContainer();
		}

		protected override WebRequest GetWebRequest(Uri address)
		{
			WebRequest req = base.GetWebRequest(address);
			if (req is HttpWebRequest)
			{
				(req as HttpWebRequest).CookieContainer = this._cookieContainer;
			}
			return req;
		}
	}
}
