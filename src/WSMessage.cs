/*
 * Websocket message shape: a name, such as print:label, with string arguments.
 */
namespace MelsaTro
{
	public class WSMessage
	{
		public string message { get; set; }
		public Dictionary<string, string> args { get; set; }
	}
}
