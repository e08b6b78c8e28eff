/*
 * Static helpers built on the Server and WSServer settings and the saved token, which is sent as a
 * bearer header on each call.
 */
using Newtonsoft.Json;
using System.Net.WebSockets;
using System.Web;

namespace MelsaTro
{
	public class SytalioSetup
	{
		public static string Server => Properties.Settings.Default.Server;
		public static string WSServer => Properties.Settings.Default.WSServer;
		/// <summary>
		/// The callback is URL-encoded so its colons and slashes survive as one query value.
		/// </summary>
		public static string GetLoginPage(string callback) => Server + "/auth/addon?callback=" + System.Web.HttpUtility.UrlEncode(callback);

		/// <summary>
		/// Blocks on the request; an empty token, a non-success status or any exception yields
		/// false.
		/// </summary>
		public static bool IsTokenValid()
		{
			if (Properties.Settings.Default.Token == "")
				return false;
			try
			{
				using HttpClient client = new HttpClient();
				client.BaseAddress = new Uri(Server + "/api/v1/auth/app/check");
				client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
				client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Properties.Settings.Default.Token);
				var response = client.GetAsync("").Result;
				return response.IsSuccessStatusCode;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Blocks on the request and returns the JSON object as string pairs, or an empty
		/// dictionary on an empty token or any failure.
		/// </summary>
		public static Dictionary<string, string>? GetAccountInformation()
		{
			if (Properties.Settings.Default.Token == "")
				return new Dictionary<string, string>();
			try
			{
				using HttpClient client = new HttpClient();
				client.BaseAddress = new Uri(Server + "/api/v1/profile/account-info");
				client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
				client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Properties.Settings.Default.Token);
				var info = client.GetAsync("").Result.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result;
				return JsonConvert.DeserializeObject<Dictionary<string, string>>(info);
			}
			catch
			{
				return new Dictionary<string, string>();
			}
		}

		/// <summary>
		/// On failure the socket is disposed, the error is shown in a message box and null is
		/// returned, which callers must check.
		/// </summary>
		public static async Task<ClientWebSocket?> ConnectWebSocket()
		{
			var CWS = new ClientWebSocket();
			try
			{
				CWS.Options.SetRequestHeader("Authorization", "Bearer " + Properties.Settings.Default.Token);
				await CWS.ConnectAsync(new Uri(WSServer + "/api/ws"), CancellationToken.None);
				return CWS;
			}
			catch (Exception ex)
			{
				CWS.Dispose();
				MessageBox.Show(ex.Message);
				return null;
			}
		}
	}
}
