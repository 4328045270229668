/*
 * Accepts event log requests on its WebSocket path and writes them to the Windows Event Log. Each
 * message is JSON with "source" and "text"; the source must equal "MQPlayer" in any letter case
 * and the text must be non-empty. The reply is JSON such as {"success":true} or
 * {"success":false,"text":"Unsupported source"}.
 */
using System;
using System.Diagnostics;
using Newtonsoft.Json;
using Jaltevik.MQPlayer.Interfaces;

namespace DallaRo
{
	class WebSocketEventLogWriter
	{
		const string SUPPORTED_SOURCE = "MQPlayer";

		/// <summary>
		/// Event source name under which entries are written.
		/// </summary>
		const string EVENT_LOG_SOURCE_NAME = "Jaltevik.MQPlayer";

		IWebSocket _loggerWebSocket;
		PlayerSettings _settings;
		IWebSocketHandler _handler;

		public WebSocketEventLogWriter(IWebSocket loggerWebSocket, PlayerSettings settings, string path)
		{
			_loggerWebSocket = loggerWebSocket;
			_settings = settings;
			_handler = loggerWebSocket.GetHandlerForPath(path);
			_handler.OnMessage += OnMessageReceived;
		}

		public class EventLogMessage
		{
			[JsonProperty(PropertyName = "source")]
			public string Source { get; set; }
			[JsonProperty(PropertyName = "text")]
			public string Text { get; set; }

			public static EventLogMessage FromJson(string json)
			{
				return JsonConvert.DeserializeObject<EventLogMessage>(json);
			}

		}

		class Response
		{
			[JsonProperty(PropertyName = "success")]
			public bool Result { get; set; }
			/// <summary>
			/// Left out of the JSON when null, so success replies carry only the flag.
			/// </summary>
			[JsonProperty(PropertyName = "text", NullValueHandling = NullValueHandling.Ignore)]
			public string Text { get; set; }

			/// <summary>
			/// Protected so that replies are made only through Error and Success.
			/// </summary>
			protected Response(bool success = false, string errorText = null)
			{
				Result = success;
				Text = errorText;
			}

			public static Response Error(string errorText)
			{
				return new Response(false, errorText);
			}
			/// <summary>
			/// Returns a new instance on each read.
			/// </summary>
			public static Response Success
			{
				get
				{
					return new Response(true);
				}
			}

			public string ToJson()
			{
				return JsonConvert.SerializeObject(this);
			}
		}


		/// <summary>
		/// The checks run in order and the error flag stops the later ones, so at most one reply is
		/// sent. Example: {"source":"mqplayer","text":"hi"} passes and gets a success reply; JSON
		/// that fails to parse is only traced and gets no reply; a failed event log write replies
		/// with the exception text.
		/// </summary>
		private void OnMessageReceived(string json, Action<string> respond)
		{
			EventLogMessage msg = null;
			var error = false;
			try
			{
				msg = EventLogMessage.FromJson(json);
			}
			catch (Exception e)
			{
				Trace.WriteLine($"{nameof(WebSocketEventLogWriter)}: {e.ToString()}");
				error = true;
			}
			// A null result, as from the JSON literal null, is treated as an unsupported source.
			if (!error && (msg == null || string.Compare(msg.Source, SUPPORTED_SOURCE, true) != 0))
			{
				respond(Response.Error("Unsupported source").ToJson());
				error = true;
			}
			if (!error && string.IsNullOrEmpty(msg.Text))
			{
				respond(Response.Error("Text cannot be empty").ToJson());
				error = true;
			}
			if (!error)
			{
				try
				{
					EventLog.WriteEntry(EVENT_LOG_SOURCE_NAME, msg.Text);
					respond(Response.Success.ToJson());
				}
				catch (Exception e)
				{
					respond(Response.Error($"Error: {e.ToString()}").ToJson());
					error = true;
				}
			}
		}
	}
}
