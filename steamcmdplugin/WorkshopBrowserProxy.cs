/*
 * Fetches the workshop browse page for a query string supplied by the caller, using one long-lived
 * HttpClient, and returns the response body as text.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace steamcmdplugin {
	internal sealed class WorkshopBrowserProxy : IDisposable {
		private readonly HttpClient client = new HttpClient();

		public async Task<string> Browse(string QueryString) {
			string url = "https://steamcommunity.com/workshop/browse/?" + QueryString;

			var data = await client.GetAsync(url);

			return await data.Content.ReadAsStringAsync();
		}

		public void Dispose() {
			client.Dispose();
		}
	}
}
