// Stand-in for the clinic portal, which can't be had here: not the real server. It signs the
// users of accounts.json in, answers the client's token check and account-info calls, keeps the
// client's websockets and sends them the print commands that a run posts to /print.
// Start: dotnet run --project stubs/portal -- <port>; tokens it issued are kept in tokens.txt beside it.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

// Login issues a random token, stores it in the tokens map under a lock and appends it to
// tokens.txt, which is read back at start so tokens outlive a restart; every authenticated
// endpoint resolves the Bearer header through AccountOf against that map. The /api/ws handler adds
// each accepted socket to a shared list and removes it when its receive loop ends on a close
// message or a WebSocketException; /send, /print and /close copy that list under its lock before
// writing.
var port = args.Length > 0 ? args[0] : "5080";
var accounts = JsonSerializer.Deserialize<List<Dictionary<string, string>>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accounts.json")))!;
var tokensFile = Path.Combine(AppContext.BaseDirectory, "tokens.txt");
var tokens = new Dictionary<string, string>();
if (File.Exists(tokensFile))
	foreach (var line in File.ReadAllLines(tokensFile))
		tokens[line.Split(' ')[0]] = line.Split(' ')[1];
var sockets = new List<WebSocket>();

var app = WebApplication.Create();
app.Urls.Add($"http://127.0.0.1:{port}");
app.UseWebSockets();

Dictionary<string, string>? AccountOf(HttpRequest request)
{
	var token = request.Headers.Authorization.ToString().Replace("Bearer ", "");
	lock (tokens)
		return tokens.TryGetValue(token, out var user) ? accounts.First(a => a["user"] == user) : null;
}

app.MapGet("/auth/addon", (string callback) => Results.Content($$"""
	<!DOCTYPE html>
	<html><head><meta charset="utf-8"><title>Portal - Autentificare</title></head>
	<body>
	<h3>Autentificare extensie listare</h3>
	<form id="login">
		<p><input name="user" placeholder="Utilizator"></p>
		<p><input name="password" type="password" placeholder="Parola"></p>
		<button>Autentificare</button>
	</form>
	<p id="result"></p>
	<script>
	login.onsubmit = async e => {
		e.preventDefault();
		const answer = await fetch("/api/v1/auth/login", { method: "POST", headers: { "Content-Type": "application/json" }, body: JSON.stringify({ user: login.user.value, password: login.password.value }) });
		if (!answer.ok) { result.textContent = "Utilizator sau parola gresita."; return; }
		const { token } = await answer.json();
		await fetch({{JsonSerializer.Serialize(callback)}}, { method: "POST", headers: { "Content-Type": "application/json" }, body: JSON.stringify({ token }) });
		result.textContent = "Autentificat. Puteti inchide pagina.";
	};
	</script>
	</body></html>
	""", "text/html"));

app.MapPost("/api/v1/auth/login", (Dictionary<string, string> login) =>
{
	var account = accounts.FirstOrDefault(a => a["user"] == login.GetValueOrDefault("user") && a["password"] == login.GetValueOrDefault("password"));
	if (account is null)
		return Results.Unauthorized();
	var token = Guid.NewGuid().ToString("N");
	lock (tokens)
	{
		tokens[token] = account["user"];
		File.AppendAllLines(tokensFile, new[] { token + " " + account["user"] });
	}
	return Results.Json(new { token });
});

app.MapGet("/api/v1/auth/app/check", (HttpRequest request) => AccountOf(request) is null ? Results.Unauthorized() : Results.Ok());

app.MapGet("/api/v1/profile/account-info", (HttpRequest request) => AccountOf(request) is { } account
	? Results.Json(account.Where(field => field.Key is not ("user" or "password")).ToDictionary())
	: Results.Unauthorized());

app.Map("/api/ws", async (HttpContext context) =>
{
	if (!context.WebSockets.IsWebSocketRequest || AccountOf(context.Request) is null)
	{
		context.Response.StatusCode = 401;
		return;
	}
	using var socket = await context.WebSockets.AcceptWebSocketAsync();
	lock (sockets)
		sockets.Add(socket);
	var buffer = new byte[4096];
	try
	{
		while ((await socket.ReceiveAsync(buffer, CancellationToken.None)).MessageType != WebSocketMessageType.Close) { }
		if (socket.State == WebSocketState.CloseReceived)
			await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
	}
	catch (WebSocketException) { }
	lock (sockets)
		sockets.Remove(socket);
});

// Sends the body as it is to every connected client and answers how many it reached.
async Task<int> Send(string message)
{
	WebSocket[] open;
	lock (sockets)
		open = sockets.Where(socket => socket.State == WebSocketState.Open).ToArray();
	foreach (var socket in open)
		await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
	return open.Length;
}

app.MapPost("/send", async (HttpRequest request) => await Send(await new StreamReader(request.Body).ReadToEndAsync()));

app.MapPost("/print", async (HttpRequest request, string mode) =>
{
	var pdf = new MemoryStream();
	await request.Body.CopyToAsync(pdf);
	var file = Convert.ToBase64String(pdf.ToArray());
	return await Send(JsonSerializer.Serialize(new { message = "print:label", args = new { file, mode } }));
});

// Ends every client's connection, as the portal does when it goes down.
app.MapPost("/close", async () =>
{
	WebSocket[] open;
	lock (sockets)
		open = sockets.ToArray();
	foreach (var socket in open)
		await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
	return open.Length;
});

app.Run();
