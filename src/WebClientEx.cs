/*
 * Extends WebClient so every HttpWebRequest it creates uses the static Cookies container when one
 * is set, sharing cookies across instances.
 */
using System;
using System.Net;

namespace VALSANO {
	public class WebClientEx : WebClient {
		public static CookieContainer Cookies;
		public WebClientEx() {
		}
		protected override WebRequest GetWebRequest(Uri address) {
			WebRequest request = base.GetWebRequest(address);
			if (request.GetType() == typeof(HttpWebRequest)) {
				if (Cookies != null) {
					((HttpWebRequest)request).CookieContainer = Cookies;
				}
			}
			return request;
		}
	}
}
