/*
 * Serves a one-shot loopback HTTP endpoint for the login callback: Start picks a free port and
 * arms an asynchronous wait for one request. Each request gets CORS headers for the configured
 * server and an empty 200 reply. A POST with a body from that origin has the token in its JSON
 * saved to settings. A saved token notifies observers and stops re-arming; otherwise the listener
 * waits for the next request.
 */
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Text;

using Newtonsoft.Json;

using MelsaTro.Properties;

namespace MelsaTro
{

	public class HTTPServer
	{
		public int Port = 8080;
		private HttpListener? _listener;

		public static int FreeTcpPort()
		{
			// Binding port 0 lets the OS pick a free loopback port, which is read back and
			// released so the HttpListener can use it.
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		public void Start()
		{
			// A second Start while a listener exists does nothing.
			if (_listener is null)
			{
				_listener = new HttpListener();
				Port = FreeTcpPort();
				_listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
				_listener.Start();
				Receive();
			}
		}
		public void Stop()
		{
			if (_listener is not null)
			{
				_listener.Stop();
				_listener = null;
			}
		}

		private void Receive()
		{
			if (_listener is not null && _listener.IsListening)
				_listener.BeginGetContext(new AsyncCallback(ListenerCallback), _listener);
		}

		private void ListenerCallback(IAsyncResult result)
		{
			bool hasDetails = false;
			if (_listener is not null && _listener.IsListening)
			{
				var context = _listener.EndGetContext(result);
				var request = context.Request;

				bool fromServer = string.Equals(request.Headers["Origin"], SytalioSetup.Server, StringComparison.OrdinalIgnoreCase);

				if (fromServer && request.HasEntityBody && request.HttpMethod == "POST")
				{
					Stream body = request.InputStream;
					Encoding encoding = request.ContentEncoding;
					StreamReader reader = new System.IO.StreamReader(body, encoding);
					if (request.ContentType is not null)
						Console.WriteLine("Client data content type {0}", request.ContentType);
					Console.WriteLine("Client data content length {0}", request.ContentLength64);

					Console.WriteLine("Start of data:");
					string s = reader.ReadToEnd();
					Console.WriteLine("End of data:");
					reader.Close();
					body.Close();

					try
					{
						Dictionary<string, string>? data = JsonConvert.DeserializeObject<Dictionary<string, string>>(s);
						// A body that isn't JSON or lacks a token key clears the saved token
						// instead.
						Settings.Default.Token = data["token"];
						hasDetails = true;
					}
					catch
					{
						Settings.Default.Token = "";
					}
					Settings.Default.Save();
				}

				var response = context.Response;

				// CORS preflight requests get the allowed headers and methods.
				if (request.HttpMethod == "OPTIONS")
				{
					response.AddHeader("Access-Control-Allow-Headers", "*");
					response.AddHeader("Access-Control-Allow-Methods", "GET, POST");
					response.AddHeader("Access-Control-Max-Age", "1728000");
				}
				response.AppendHeader("Access-Control-Allow-Origin", SytalioSetup.Server);

				response.StatusCode = (int)HttpStatusCode.OK;
				response.ContentType = "text/plain";
				response.OutputStream.Write(Array.Empty<byte>(), 0, 0);

				response.OutputStream.Close();

				// After a token is saved no further request is awaited; otherwise the wait is
				// re-armed.
				if (hasDetails)
					ObserverData.GetInstance().Notify();
				else
					Receive();
			}
		}
	}
}
