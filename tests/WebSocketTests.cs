/*
 * Tests the socket endpoints of SupportServices on a free loopback port: the event-log path, the
 * proof-of-play path, handlers added through IWebSocket, and the separate EchoWebSocket relay.
 * SupportServices puts IProofOfPlay and IWebSocket into the given container, which the tests
 * resolve. xUnit builds a new instance for each test, so each test gets fresh services, disposed
 * after it.
 */
using Jaltevik.MQPlayer.Interfaces;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Unity;
using Xunit;

namespace DallaRo.Tests
{
	public class WebSocketTests : IDisposable
	{
		readonly int port = FreePort();
		readonly UnityContainer container = new UnityContainer();
		readonly SupportServices services;

		public WebSocketTests()
		{
			services = new SupportServices(new PlayerSettings { WebSocketPort = port, LoggingWebSocketBaseUrl = "ws://localhost", EventLoggerWebSocketUrlPath = "/log", ProofOfPlayWebSocketUrlPath = "/PoP" }, container);
		}

		public void Dispose() => services.Dispose();

		static int FreePort()
		{
			// Binding port 0 makes the operating system choose an unused port; the listener then
			// frees it for the server.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		static ClientWebSocket Connect(int port, string path)
		{
			var client = new ClientWebSocket();
			client.ConnectAsync(new Uri($"ws://localhost:{port}{path}"), CancellationToken.None).Wait();
			return client;
		}

		static void Send(ClientWebSocket client, string text) =>
			client.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();

		static string Receive(ClientWebSocket client)
		{
			var buffer = new byte[4096];
			var receive = client.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
			// Waits at most five seconds, so a missing reply fails the test instead of hanging it.
			Assert.True(receive.Wait(5000), "no message");
			return Encoding.UTF8.GetString(buffer, 0, receive.Result.Count);
		}

		[Fact]
		public void EventLogMessageIsWrittenAndAnswered()
		{
			var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			// On Mono this variable sends EventLog writes to log files under the folder, which the
			// test reads back below.
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
			var client = Connect(port, "/log");
			Send(client, "{\"source\":\"MQPlayer\",\"text\":\"played ok\"}");
			Assert.Equal("{\"success\":true}", Receive(client));
			var entry = File.ReadAllText(Directory.GetFiles(Path.Combine(folder, "Application"), "*.log").Single());
			Assert.Contains("Source: Jaltevik.MQPlayer", entry);
			Assert.Contains("played ok", entry);
		}

		[Fact]
		public void EventLogChecksSourceTextAndJson()
		{
			// The trailing slash still reaches the /log handler.
			var client = Connect(port, "/log/");
			Send(client, "{\"source\":\"Other\",\"text\":\"x\"}");
			Assert.Equal("{\"success\":false,\"text\":\"Unsupported source\"}", Receive(client));
			Send(client, "{\"source\":\"MQPlayer\",\"text\":\"\"}");
			Assert.Equal("{\"success\":false,\"text\":\"Text cannot be empty\"}", Receive(client));
			// The next reply read is a success, so the malformed JSON got no failure reply. The
			// lowercase source passes the check, which ignores case.
			Send(client, "{not json");
			Send(client, "{\"source\":\"mqplayer\",\"text\":\"x\"}");
			Assert.Equal("{\"success\":true}", Receive(client));
		}

		[Fact]
		public void ValidProofOfPlayReachesSubscribers()
		{
			var received = new BlockingCollection<IProofOfPlayMessage>();
			container.Resolve<IProofOfPlay>().OnProofOfPlay += received.Add;
			var client = Connect(port, "/PoP");
			var id = Guid.NewGuid();
			Send(client, "{not json");
			Send(client, $"{{\"source\":\"mqplayer\",\"id\":\"{Guid.NewGuid()}\",\"time\":\"2026-12-13T10:00:00Z\"}}");
			Send(client, $"{{\"source\":\"MQPlayer\",\"id\":\"not a guid\",\"time\":\"2026-12-13T10:00:00Z\"}}");
			Send(client, $"{{\"source\":\"MQPlayer\",\"id\":\"{Guid.NewGuid()}\",\"time\":\"not a time\"}}");
			// Each earlier message lacks something this one has: valid JSON, the source "MQPlayer"
			// in this case, a GUID id, a parseable time or a type. None of them reaches
			// subscribers.
			Send(client, $"{{\"source\":\"MQPlayer\",\"id\":\"{id}\",\"time\":\"2026-12-13T10:00:00Z\",\"type\":\"End\"}}");
			Assert.True(received.TryTake(out var message, 5000));
			Assert.Equal(id, message.Id);
			Assert.Equal(PoPType.End, message.Type);
			// The pause leaves time for any wrongly accepted message to arrive before the queue is
			// checked for emptiness.
			Thread.Sleep(300);
			Assert.Empty(received);
		}

		[Fact]
		public void EchoRelaysToOtherSessionsOnTheSamePath()
		{
			var echoPort = FreePort();
			using (var echo = new EchoWebSocket(echoPort))
			{
				echo.Start();
				// Paths are compared without query, case or trailing slash, so /room?x=1 and
				// /ROOM/ share one group.
				var sender = Connect(echoPort, "/room?x=1");
				var peer = Connect(echoPort, "/ROOM/");
				var other = Connect(echoPort, "/other");
				var otherPeer = Connect(echoPort, "/other");
				Send(sender, "hello");
				Assert.Equal("hello", Receive(peer));
				Send(otherPeer, "other");
				Assert.Equal("other", Receive(other));
				Send(peer, "back");
				// Receiving "back" here shows that the sender did not get its own "hello" back.
				Assert.Equal("back", Receive(sender));
			}
		}

		[Fact]
		public void HandlerPushesToItsPathUntilUnregistered()
		{
			var webSocket = container.Resolve<IWebSocket>();
			var first = webSocket.GetHandlerForPath("/cmd");
			// "cmd/" names the same path as "/cmd", and both handlers stay registered at once.
			var second = webSocket.GetHandlerForPath("cmd/");
			var toFirst = new BlockingCollection<string>();
			var toSecond = new BlockingCollection<string>();
			first.OnMessage += (message, respond) => toFirst.Add(message);
			second.OnMessage += (message, respond) => toSecond.Add(message);
			var client = Connect(port, "/cmd");
			var log = Connect(port, "/log");
			Send(client, "one");
			Assert.True(toFirst.TryTake(out _, 5000));
			first.SendMessage("pushed");
			// SendMessage pushes to the session connected on /cmd.
			Assert.Equal("pushed", Receive(client));
			webSocket.UnregisterHandler(first);
			Send(client, "two");
			// The second handler holds both "one" and "two", so every handler on a path hears each
			// message; after unregistering, the first hears nothing more.
			Assert.True(toSecond.TryTake(out _, 5000) && toSecond.TryTake(out _, 5000));
			Assert.Empty(toFirst);
		}
	}
}
