/*
 * Relays WebSocket text messages between clients that connected on the same path. The constructor
 * sets up a SuperSocket server only for a positive port and wires three events: connect adds a
 * session to a shared list, close removes it, and each message is forwarded to every other live
 * session whose path matches the sender's. One lock object guards the list, and Start must be
 * called after construction before any client can connect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SuperSocket.WebSocket;
using SuperSocket.SocketBase.Config;
using SuperSocket.WebSocket.Protocol;
using SuperSocket.SocketBase;
using System.Text.RegularExpressions;

namespace DallaRo
{
  internal class EchoWebSocket : IDisposable
  {
    const int MaxWebSocketRequestLength = 65536;

    WebSocketServer _appServer;

    List<WebSocketSession> _sessions = new List<WebSocketSession>();

    readonly object _sessionsSync = new object();

    public EchoWebSocket(int? port)
    {
      // A null, zero or negative port leaves _appServer null, so Start and Dispose then do
      // nothing.
      if (port != null && port.Value > 0)
      {
        _appServer = new WebSocketServer();

        var serverConfig = new ServerConfig { Port = port.Value, MaxRequestLength = MaxWebSocketRequestLength };

        if (!_appServer.Setup(serverConfig))
        {
          throw new InvalidOperationException("Failed to initialize WebSocket");
        }

        _appServer.NewMessageReceived += OnMessageReceived;
        _appServer.NewSessionConnected += OnNewSessionConnected;
        _appServer.SessionClosed += OnSessionClosed;
      }
    }

    private void OnSessionClosed(WebSocketSession session, CloseReason value)
    {
      lock (_sessionsSync)
        _sessions.Remove(session);
    }

    private void OnNewSessionConnected(WebSocketSession session)
    {
      lock (_sessionsSync)
        _sessions.Add(session);
    }

    private void OnMessageReceived(WebSocketSession receiveSession, string message)
    {
      var exp = new Regex("[^\\?]*");
      // Paths are compared without the query string and outer slashes: "/room1?x=1" becomes
      // "room1", which matches a listener on "/ROOM1/" because the comparison below ignores case.
      var sourceSockName = trimPath(receiveSession.Path);

      WebSocketSession[] snapshot;
      // Sending works on a copied array, so the lock is not held during network writes.
      lock (_sessionsSync)
        snapshot = _sessions.ToArray();
      var terminateSessions = snapshot
          .Where(session => !session.Connected || session.Path == null)
          .Distinct()
          .ToArray();// sockets that are not available anymore

      string trimPath(string path)
      {
        Match sockPath = exp.Match(path ?? "");
        if (!sockPath.Success)
          return "";
        return sockPath.Value.Trim('/');
      }

      lock (_sessionsSync)
        foreach (var session in terminateSessions)
          _sessions.Remove(session);

      foreach (var session in snapshot.Except(terminateSessions))
      {
        if (session.Connected && session != receiveSession && string.Compare(sourceSockName, trimPath(session.Path), true) == 0)
          try
          {
            session.Charset = Encoding.UTF8;
            session.Send(message);
          }
          catch
          {
            // A send that throws drops that session from the list, and the message is not sent to
            // it again.
            lock (_sessionsSync)
              _sessions.Remove(session);
          }
      }
    }

    public void Start()
    {
      if (_appServer != null && !_appServer.Start())
      {
        throw new InvalidOperationException("Failed to start WebSocket");
      }
    }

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
