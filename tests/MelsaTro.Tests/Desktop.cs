using System.Diagnostics;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;

using MelsaTro.Properties;

using Newtonsoft.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelsaTro.Tests
{
	// Joins the tests to the program as stubs/start does: the settings point at the portal stand-in
	// that stubs/services starts, and Program.Main runs on a thread of its own, under the display.
	static class Desktop
	{
		public const string Portal = "http://127.0.0.1:5080";
		public static readonly HttpClient Http = new();
		static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "melsatro-tests")).FullName;
		static readonly string Opened = Path.Combine(Folder, "opened");

		static Desktop()
		{
			Settings.Default["Server"] = Portal;
			Settings.Default["WSServer"] = "ws://127.0.0.1:5080";
			// The browser: it notes each address that the program opens.
			Script(Path.Combine(Folder, "xdg-open"), $"echo \"$1\" >> {Opened}");
			Environment.SetEnvironmentVariable("PATH", Folder + ":" + Environment.GetEnvironmentVariable("PATH"));
		}

		public static void Script(string path, string line)
		{
			File.WriteAllText(path, "#!/bin/sh\n" + line + "\n");
			Process.Start("chmod", $"+x \"{path}\"").WaitForExit();
		}

		public static string SignIn()
		{
			var answer = Http.PostAsync(Portal + "/api/v1/auth/login", new StringContent("{\"user\":\"demo\",\"password\":\"demo123\"}", Encoding.UTF8, "application/json")).Result;
			return JsonConvert.DeserializeObject<Dictionary<string, string>>(answer.Content.ReadAsStringAsync().Result)["token"];
		}

		public static string Post(string path, string body) => Http.PostAsync(Portal + path, new StringContent(body)).Result.Content.ReadAsStringAsync().Result;

		public static Thread Start(string token)
		{
			Settings.Default.Token = token;
			Settings.Default.Save();
			return Start();
		}

		public static Thread Start()
		{
			File.Delete(Opened);
			var main = new Thread(() => typeof(Program).Assembly.EntryPoint.Invoke(null, null));
			main.SetApartmentState(ApartmentState.STA);
			main.Start();
			return main;
		}

		public static T Until<T>(Func<T> found)
		{
			for (int i = 0; i < 200; i++)
			{
				var value = found();
				if (value is not null && !Equals(value, false))
					return value;
				Thread.Sleep(50);
			}
			throw new TimeoutException();
		}

		public static T Shown<T>() where T : Form => Until(() => Application.OpenForms.OfType<T>().FirstOrDefault(form => form.Visible));

		public static T On<T>(Form form, Func<T> action) => (T)form.Invoke(action);

		public static void On(Form form, Action action) => form.Invoke(action);

		public static Control Find(Form form, string name) => form.Controls[name];

		public static object Field(Form form, string name) => form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

		public static string[] OpenedUrls() => Until(() => File.Exists(Opened) ? File.ReadAllLines(Opened) : null);

		public static Color Status(AuthenticatedUI window) => On(window, () => Find(window, "lblStatus").BackColor);

		// Waits for the websocket, so that no connection of a closed window is left to the next test.
		public static AuthenticatedUI Connected()
		{
			var window = Shown<AuthenticatedUI>();
			Until(() => Status(window) == Color.Green && Field(window, "_client") is ClientWebSocket { State: WebSocketState.Open });
			return window;
		}

		public static void Close(AuthenticatedUI window, Thread main)
		{
			((ClientWebSocket)Field(window, "_client"))?.Abort();
			if (!window.IsDisposed)
				On(window, window.Close);
			Assert.True(main.Join(10000));
		}
	}
}
