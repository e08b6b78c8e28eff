/*
 * Covers the sign-in path. The login button starts a local HTTP listener and opens the portal's
 * /auth/addon page, passing the listener's address as callback, and the fake xdg-open records that
 * address. Posting a token to the callback saves it and replaces the login window with the account
 * window. One test drives HTTPServer on its own for the CORS preflight, the origin check and a bad
 * body. Another checks that the two images open the portal and studio sites.
 */
using System.Net;
using System.Reflection;
using System.Text;

using MelsaTro.Properties;

namespace MelsaTro.Tests
{
	public class SignInTests : Desktop
	{
		string ClickLogin(MainWindow login)
		{
			On(login, ((Button)Find(login, "BtnLogin")).PerformClick);
			var page = new Uri(OpenedUrls().Single());
			Assert.Equal(Portal + "/auth/addon", page.GetLeftPart(UriPartial.Path));
			return Uri.UnescapeDataString(page.Query.Substring("?callback=".Length));
		}

		/// <summary>
		/// Every request carries an Origin header, because the listener acts only on the portal's
		/// origin.
		/// </summary>
		static HttpResponseMessage Send(HttpMethod method, string url, string origin, string body = "")
		{
			var request = new HttpRequestMessage(method, url) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
			request.Headers.Add("Origin", origin);
			return Http.SendAsync(request).Result;
		}

		[Fact]
		public void Login_StartsListener_AndOpensPortalPageWithItsCallback()
		{
			Start("");
			var login = Shown<MainWindow>();
			var callback = ClickLogin(login);
			// The callback is the listener's bare address, with a port and no path or trailing
			// slash.
			Assert.Matches(@"^http://127\.0\.0\.1:\d+$", callback);
			Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Get, callback, Portal).StatusCode);
		}

		[Fact]
		public void Callback_FromPortal_SavesToken_AndOpensAccountWindow()
		{
			Start("");
			var login = Shown<MainWindow>();
			var token = SignIn();
			// The body has the same {"token": ...} shape that the portal page's script posts.
			Send(HttpMethod.Post, ClickLogin(login), Portal, "{\"token\":\"" + token + "\"}");
			var window = Connected();
			// Once the account window is up, the login window is disposed, and the token is saved.
			Assert.True(login.IsDisposed);
			Assert.Equal(token, Settings.Default.Token);
		}

		[Fact]
		public void Callback_AnswersPreflight_IgnoresOtherOrigins_AndEmptiesTokenOnBadBody()
		{
			// The server is started without any window; it picks the port itself.
			var server = new HTTPServer();
			server.Start();
			var callback = $"http://127.0.0.1:{server.Port}/";
			try
			{
				var preflight = Send(HttpMethod.Options, callback, Portal);
				Assert.Equal(Portal, preflight.Headers.GetValues("Access-Control-Allow-Origin").Single());
				Assert.Equal("*", preflight.Headers.GetValues("Access-Control-Allow-Headers").Single());
				Assert.Equal("GET, POST", preflight.Headers.GetValues("Access-Control-Allow-Methods").Single());

				Settings.Default.Token = "kept";
				// A post from another origin must leave the saved token unchanged.
				Send(HttpMethod.Post, callback, "http://elsewhere.example", "{\"token\":\"stolen\"}");
				Assert.Equal("kept", Settings.Default.Token);

				// A body that is not JSON clears the saved token.
				Send(HttpMethod.Post, callback, Portal, "not json");
				Assert.Equal("", Settings.Default.Token);
			}
			finally
			{
				// Stopped in finally so the listener does not outlive a failed assert.
				server.Stop();
			}
		}

		[Fact]
		public void LogoAndSpark_OpenPortalAndStudioSites()
		{
			Start("");
			var login = Shown<MainWindow>();
			var click = typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance);
			On(login, () => click.Invoke(Find(login, "pbLogo"), new object[] { EventArgs.Empty }));
			On(login, () => click.Invoke(Find(login, "pbSpark"), new object[] { EventArgs.Empty }));
			// Sorted, and awaited until both addresses are noted, so the order of the two clicks
			// does not matter.
			Assert.Equal(new[] { "https://clinicportal.example", "https://studio.example" }, Until(() => OpenedUrls().Length == 2 ? OpenedUrls().OrderBy(url => url) : null));
		}
	}
}
