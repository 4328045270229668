// Stands in for SuperSocket's WebSocket server (SuperSocket.WebSocket, SuperSocket.SocketBase),
// which no registry serves: a WebSocket server on loopback TCP with only the members the launcher
// uses. It answers the HTTP upgrade itself and hands the framing on to WebSocketProtocol.
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Config;
using SuperSocket.WebSocket.Protocol;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SuperSocket.SocketBase.Config
{
	public class ServerConfig
	{
		public int Port { get; set; }
		/// <summary>
		/// A session that sends a longer message is closed.
		/// </summary>
		public int MaxRequestLength { get; set; }
	}
}

namespace SuperSocket.SocketBase
{
	public enum CloseReason
	{
		ClientClosing,
		ServerShutdown,
		ProtocolError,
		SocketError,
	}
}

namespace SuperSocket.WebSocket.Protocol
{
	static class Handshake
	{
		const string AcceptGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

		/// <summary>
		/// Reads the upgrade request and answers it; returns the requested path, or null when the
		/// request is no WebSocket upgrade.
		/// </summary>
		public static string Accept(Stream stream)
		{
			var request = new StringBuilder();
			while (!request.ToString().EndsWith("\r\n\r\n") && request.Length < 8192)
			{
				var b = stream.ReadByte();
				if (b < 0)
					return null;
				request.Append((char)b);
			}
			var lines = request.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
			var requestLine = lines.First().Split(' ');
			var key = lines.Skip(1).Select(l => l.Split(new[] { ':' }, 2))
				.Where(h => h.Length == 2 && h[0].Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))
				.Select(h => h[1].Trim()).FirstOrDefault();
			string response;
			if (requestLine.Length < 3 || requestLine[0] != "GET" || key == null)
			{
				response = "HTTP/1.1 400 Bad Request\r\nConnection: close\r\n\r\n";
			}
			else
			{
				using (var sha1 = SHA1.Create())
				{
					var accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + AcceptGuid)));
					response = "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n";
				}
			}
			var bytes = Encoding.ASCII.GetBytes(response);
			stream.Write(bytes, 0, bytes.Length);
			return key == null ? null : requestLine[1];
		}
	}
}

namespace SuperSocket.WebSocket
{
	public class WebSocketSession
	{
		readonly TcpClient _client;
		readonly object _sendSync = new object();
		internal readonly System.Net.WebSockets.WebSocket Socket;

		internal WebSocketSession(TcpClient client, System.Net.WebSockets.WebSocket socket, string path)
		{
			_client = client;
			Socket = socket;
			Path = path;
		}

		/// <summary>
		/// The path as the client requested it, with its query.
		/// </summary>
		public string Path { get; }

		public bool Connected => Socket.State == WebSocketState.Open;

		public Encoding Charset { get; set; } = Encoding.UTF8;

		public void Send(string message)
		{
			lock (_sendSync)
				Socket.SendAsync(new ArraySegment<byte>(Charset.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
		}

		internal void Close()
		{
			try
			{
				if (Socket.State == WebSocketState.Open || Socket.State == WebSocketState.CloseReceived)
					Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(1000);
			}
			catch { }
			_client.Close();
		}
	}

	public class WebSocketServer : IDisposable
	{
		ServerConfig _config;
		TcpListener _listener;
		readonly List<WebSocketSession> _sessions = new List<WebSocketSession>();

		public event Action<WebSocketSession> NewSessionConnected;
		public event Action<WebSocketSession, string> NewMessageReceived;
		public event Action<WebSocketSession, CloseReason> SessionClosed;

		public bool Setup(ServerConfig config)
		{
			_config = config;
			return config.Port > 0 && config.Port <= IPEndPoint.MaxPort;
		}

		public bool Start()
		{
			try
			{
				_listener = new TcpListener(IPAddress.Loopback, _config.Port);
				_listener.Start();
			}
			catch (SocketException e)
			{
				Trace.WriteLine("WebSocketServer: " + e.Message);
				_listener = null;
				return false;
			}
			var listener = _listener;
			Task.Run(async () =>
			{
				while (true)
				{
					TcpClient client;
					try
					{
						client = await listener.AcceptTcpClientAsync();
					}
					catch
					{
						return;
					}
					var _ = Task.Run(() => Serve(client));
				}
			});
			return true;
		}

		async Task Serve(TcpClient client)
		{
			WebSocketSession session;
			try
			{
				var stream = client.GetStream();
				var path = Handshake.Accept(stream);
				if (path == null)
				{
					client.Close();
					return;
				}
				session = new WebSocketSession(client, WebSocketProtocol.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30)), path);
			}
			catch
			{
				client.Close();
				return;
			}
			lock (_sessions)
				_sessions.Add(session);
			Raise(() => NewSessionConnected?.Invoke(session));
			var reason = await Receive(session);
			lock (_sessions)
				_sessions.Remove(session);
			session.Close();
			Raise(() => SessionClosed?.Invoke(session, reason));
		}

		async Task<CloseReason> Receive(WebSocketSession session)
		{
			var buffer = new byte[4096];
			var message = new MemoryStream();
			try
			{
				while (true)
				{
					var result = await session.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
					if (result.MessageType == WebSocketMessageType.Close)
						return CloseReason.ClientClosing;
					message.Write(buffer, 0, result.Count);
					if (message.Length > _config.MaxRequestLength)
						return CloseReason.ProtocolError;
					if (!result.EndOfMessage)
						continue;
					// Binary messages are dropped here without raising any event, unlike
					// SuperSocket, whose WebSocketServer raises NewDataReceived for them.
					if (result.MessageType == WebSocketMessageType.Text)
					{
						var text = Encoding.UTF8.GetString(message.ToArray());
						Raise(() => NewMessageReceived?.Invoke(session, text));
					}
					message.SetLength(0);
				}
			}
			catch
			{
				return _listener == null ? CloseReason.ServerShutdown : CloseReason.SocketError;
			}
		}

		/// <summary>
		/// A handler that throws is logged; the session and the server go on.
		/// </summary>
		static void Raise(Action raise)
		{
			try
			{
				raise();
			}
			catch (Exception e)
			{
				Trace.WriteLine("WebSocketServer: " + e);
			}
		}

		public void Stop()
		{
			_listener?.Stop();
			_listener = null;
			WebSocketSession[] sessions;
			lock (_sessions)
				sessions = _sessions.ToArray();
			foreach (var session in sessions)
				session.Close();
		}

		public void Dispose()
		{
			Stop();
		}
	}
}
