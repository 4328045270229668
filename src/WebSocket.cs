/*
 * Runs a SuperSocket WebSocket server on a local port and routes messages by connection path. Each
 * Handler stands for one path with its leading and trailing slashes trimmed. An incoming message
 * goes to every handler with the same path, and the reply callback writes back only to the sending
 * session, while SendMessage pushes to every connected session on that path. Sessions are tracked
 * through the server's connect and close events under _sessionsSync, and Send also drops sessions
 * that are disconnected, have no path or fail to send.
 */
using Jaltevik.MQPlayer.Interfaces;
using SuperSocket.WebSocket;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DallaRo
{
	class WebSocket : IWebSocket
	{
		private const int MaxWebSocketRequestLength = 1024 * 64; // 64K max size for web socket request messages.
		private WebSocketServer _appServer = new WebSocketServer();

		private List<WebSocketSession> _sessions = new List<WebSocketSession>();
		List<IWebSocketHandler> _handlers = new List<IWebSocketHandler>();
		public class Handler : IWebSocketHandler
		{
			WebSocket _socket;
			public event OnHandlerMessage OnMessage;
			public string Path { get; set; }

			public Handler(string path, WebSocket socket)
			{
				Path = path;
				_socket = socket;
			}
			public void SendMessage(string message)
			{
				_socket.Send(this, message);
			}

			public void HandleMessage(WebSocketSession session, string message)
			{
				OnMessage?.Invoke(message, (msg) =>
				{
					session.Charset = Encoding.UTF8;
					session.Send(msg);
				});
			}
		}

		public WebSocket(int port)
		{
			var serverConfig = new SuperSocket.SocketBase.Config.ServerConfig { Port = port, MaxRequestLength = MaxWebSocketRequestLength };
			// Setup takes the port and the 64K request limit; if it fails, the constructor throws,
			// so SupportServices construction fails too.
			if (!_appServer.Setup(serverConfig))
			{
				throw new InvalidOperationException("Failed to initialize WebSocket");
			}
			_appServer.NewMessageReceived += OnMessageReceived;
			_appServer.NewSessionConnected += OnNewSessionConnected;
			_appServer.SessionClosed += OnSessionClosed;
		}

		private readonly object _sessionsSync = new object();

		private void OnNewSessionConnected(WebSocketSession session)
		{
			lock (_sessionsSync)
			{
				_sessions.Add(session);
			}
		}

		private void OnMessageReceived(WebSocketSession session, string message)
		{
			// Example: a session opened on "/log/" yields "log", which matches a handler made by
			// GetHandlerForPath("/log"); a null path yields "", which matches a handler registered
			// for a null or empty path.
			var path = session.Path?.Trim('/') ?? "";
			foreach (var handler in _handlers.OfType<Handler>().Where(h => h.Path == path))
			{
				handler.HandleMessage(session, message);
			}
		}

		private void OnSessionClosed(WebSocketSession session, SuperSocket.SocketBase.CloseReason value)
		{
			lock (_sessionsSync)
			{
				_sessions.Remove(session);
			}
		}

		private void Send(Handler handler, string message)
		{
			WebSocketSession[] sessionsToSendTo;
			lock (_sessionsSync)
			{
				// The list is copied under the lock so that sending happens without holding it.
				sessionsToSendTo = _sessions.ToArray();
			}
			// Clean up sessions that are no longer connected
			//  Or get no handle path
			var terminateSessions = sessionsToSendTo.Where(session => !session.Connected || session.Path==null).Distinct().ToArray();
			lock (_sessionsSync)
			{
				foreach (var session in terminateSessions)
				{
					_sessions.Remove(session);
				}
			}
			foreach (var session in sessionsToSendTo.Where(session => session.Connected && session.Path?.Trim('/') == handler.Path))
			{
				try
				{
					session.Charset = Encoding.UTF8;
					session.Send(message);
				}
				catch
				{
					// Connection terminated, remove it
					lock (_sessionsSync)
					{
						_sessions.Remove(session);
					}
				}
			}
		}

		public void Start()
		{
			if (!_appServer.Start())
			{
				throw new InvalidOperationException("Failed to start WebSocket");
			}
		}
		/// <summary>
		/// Each call adds a new handler, even for a path that is already registered, and every
		/// handler for a path receives its messages.
		/// </summary>
		public IWebSocketHandler GetHandlerForPath(string path)
		{
			path = path ?? "";
			var handler = new Handler(path.Trim('/'), this);
			_handlers.Add(handler);
			return handler;
		}

		public void UnregisterHandler(IWebSocketHandler handler)
		{
			_handlers.Remove(handler);
		}

		/// <summary>
		/// Setting the server to null makes a second Dispose do nothing.
		/// </summary>
		public void Dispose()
		{
			if (_appServer != null)
			{
				_appServer.Stop();
				_appServer.Dispose();
				_appServer = null;
			}
		}
	}
}
