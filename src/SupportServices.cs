/*
 * Sets up the local logging WebSocket and its event log and proof-of-play services, registers them
 * in the Unity container, and resolves the plugins that RunMQPlayer awaits and that Dispose later
 * disposes.
 */
using Jaltevik.MQPlayer.Interfaces;
using Unity;
using Unity.Injection;
using System;
using System.Collections.Generic;

namespace DallaRo
{
	class SupportServices : IDisposable
	{
		private WebSocketEventLogWriter eventWriter;
		private WebSocketProofOfPlay popLogger;
		private WebSocket webSocket;

		public IEnumerable<IPlugin> Plugins { get; set; }

		public SupportServices(PlayerSettings settings, IUnityContainer container)
		{
			// Only create the logger websocket only if port is >0 and LoggingWebSocketBaseUrl is not null
			if (settings.WebSocketPort > 0 && settings.LoggingWebSocketBaseUrl != null)
			{
				webSocket = new WebSocket(settings.WebSocketPort);
				container.BuildUp(webSocket);
				// IWebSocket is registered before the two types below, so their constructors
				// receive this same socket instance.
				container.RegisterInstance(typeof(IWebSocket), webSocket);
				container.RegisterType<WebSocketEventLogWriter>(new InjectionConstructor(typeof(IWebSocket), settings, settings.EventLoggerWebSocketUrlPath));
				container.RegisterType<WebSocketProofOfPlay>(new InjectionConstructor(typeof(IWebSocket), settings, settings.ProofOfPlayWebSocketUrlPath));
				eventWriter = container.Resolve<WebSocketEventLogWriter>();
				popLogger = container.Resolve<WebSocketProofOfPlay>();
				// Registered before ResolveAll so that plugins depending on IProofOfPlay get this
				// instance; without a socket, nothing here provides IProofOfPlay.
				container.RegisterInstance(typeof(IProofOfPlay), popLogger);
			}
			Plugins = container.ResolveAll<IPlugin>();
			// The server starts only after the services and plugins have been created.
			webSocket?.Start();
		}

		/// <summary>
		/// Disposes the plugins first, then stops the socket server.
		/// </summary>
		public void Dispose()
		{
			foreach (var plugin in Plugins)
			{
				plugin.Dispose();
			}
			webSocket?.Dispose();
		}
	}

}
