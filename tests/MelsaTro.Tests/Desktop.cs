using System.Collections.Concurrent;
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
	// that stubs/services starts, and Program.Main runs under the display on one thread for all the tests,
	// as Mono's WinForms takes every await back to the thread of the first window.
	// After each test, the windows left open are closed, with their websockets, and the start ends.
	public abstract class Desktop : IDisposable
	{
		public const string Portal = "http://127.0.0.1:5080";
		public static readonly HttpClient Http = new();
		static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "melsatro-tests")).FullName;
		static readonly string Opened = Path.Combine(Folder, "opened");
		static readonly BlockingCollection<Action> Starts = new();

		static Desktop()
		{
			// As under a debugger: a control used off the thread that made it throws.
			Control.CheckForIllegalCrossThreadCalls = true;
			// The browser: it notes each address that the program opens.
			Script(Path.Combine(Folder, "xdg-open"), $"echo \"$1\" >> {Opened}");
			Environment.SetEnvironmentVariable("PATH", Folder + ":" + Environment.GetEnvironmentVariable("PATH"));
			var main = new Thread(() => { foreach (var start in Starts.GetConsumingEnumerable()) start(); }) { IsBackground = true };
			main.SetApartmentState(ApartmentState.STA);
			main.Start();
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

		ManualResetEventSlim ended;
		readonly List<Form> shown = new();

		public void Start(string token)
		{
			Settings.Default.Token = token;
			Settings.Default.Save();
			Start();
		}

		public void Start()
		{
			Settings.Default["Server"] = Portal;
			Settings.Default["WSServer"] = "ws://127.0.0.1:5080";
			File.Delete(Opened);
			var done = ended = new();
			Starts.Add(() => { try { typeof(Program).Assembly.EntryPoint.Invoke(null, null); } finally { done.Set(); } });
		}

		public void Ended() => Assert.True(ended?.Wait(10000) ?? true);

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

		public T Shown<T>() where T : Form
		{
			var form = Until(() => Application.OpenForms.OfType<T>().FirstOrDefault(form => form.Visible));
			shown.Add(form);
			return form;
		}

		public static T On<T>(Form form, Func<T> action) => (T)form.Invoke(action);

		public static void On(Form form, Action action) => form.Invoke(action);

		public static Control Find(Form form, string name) => form.Controls[name];

		public static object Field(Form form, string name) => form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

		public static string[] OpenedUrls() => Until(() => File.Exists(Opened) ? File.ReadAllLines(Opened) : null);

		public static Color Status(AuthenticatedUI window) => On(window, () => Find(window, "lblStatus").BackColor);

		// Waits for the websocket, so that no connection is left open to the next test.
		public AuthenticatedUI Connected()
		{
			var window = Shown<AuthenticatedUI>();
			Until(() => Status(window) == Color.Green && Field(window, "_client") is ClientWebSocket { State: WebSocketState.Open });
			return window;
		}

		public void Dispose()
		{
			foreach (var window in shown.OfType<AuthenticatedUI>())
				((ClientWebSocket)Field(window, "_client"))?.Abort();
			foreach (var login in shown.OfType<MainWindow>())
				ObserverData.GetInstance().Detach(login);
			Settings.Default.Token = "";
			foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
				On(form, form.Close);
			Ended();
		}
	}
}
