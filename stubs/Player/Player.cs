// Stands in for the signage player that LaunchExe names, a host program that is not rebuilt here.
// It prints its command line and the settings JSON that --jsclientsettings names, sends one
// event-log and one proof-of-play message to the URLs in that JSON, and exits.
// --stand-in-exit-code=N exits with N; --stand-in-leave-marker leaves the restart marker
// %TEMP%\Dise_RestartPlayer.tmp behind; --stand-in-wait=N runs N seconds longer.
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;

static class Player
{
	static int Main(string[] args)
	{
		Console.WriteLine("player: command line: " + string.Join(" ", args));
		string Option(string name) => args.Where(a => a.StartsWith(name + "=")).Select(a => a.Substring(name.Length + 1)).FirstOrDefault();
		var settingsPath = Option("--jsclientsettings");
		if (settingsPath != null)
		{
			var json = File.ReadAllText(settingsPath);
			Console.WriteLine("player: settings: " + json);
			var settings = JObject.Parse(json);
			Send((string)settings["eventLogUrl"], "{\"source\":\"MQPlayer\",\"text\":\"Player started\"}", true);
			Send((string)settings["displayLogUrl"], "{\"source\":\"MQPlayer\",\"id\":\"" + Guid.NewGuid() + "\",\"time\":\"" + DateTime.UtcNow.ToString("o") + "\",\"type\":\"Start\"}", false);
		}
		Thread.Sleep(TimeSpan.FromSeconds(int.Parse(Option("--stand-in-wait") ?? "0")));
		if (args.Contains("--stand-in-leave-marker"))
			File.WriteAllText(Path.Combine(Path.GetTempPath(), "Dise_RestartPlayer.tmp"), "");
		return int.Parse(Option("--stand-in-exit-code") ?? "0");
	}

	static void Send(string url, string message, bool awaitReply)
	{
		if (string.IsNullOrEmpty(url))
			return;
		try
		{
			using (var socket = new ClientWebSocket())
			using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
			{
				socket.ConnectAsync(new Uri(url), timeout.Token).Wait();
				socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, timeout.Token).Wait();
				Console.WriteLine("player: sent to " + url + ": " + message);
				if (awaitReply)
				{
					var buffer = new byte[4096];
					var result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), timeout.Token).Result;
					Console.WriteLine("player: reply: " + Encoding.UTF8.GetString(buffer, 0, result.Count));
				}
				socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", timeout.Token).Wait();
			}
		}
		catch (Exception e)
		{
			Console.WriteLine("player: " + url + ": " + e.GetBaseException().Message);
		}
	}
}
