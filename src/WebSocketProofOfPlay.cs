/*
 * Receives proof-of-play messages on its WebSocket path, validates them and raises OnProofOfPlay
 * for each valid one. A message needs the source exactly "MQPlayer" (case-sensitive, unlike the
 * event log writer), an id that parses as a GUID and a time that parses as a date; other messages
 * are dropped. No reply is sent either way.
 */
using Jaltevik.MQPlayer.Interfaces;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace DallaRo
{
	class WebSocketProofOfPlay : IProofOfPlay
	{
		const string SUPPORTED_SOURCE = "MQPlayer";
		IWebSocket _loggerWebSocket;
		IWebSocketHandler _handler;
		PlayerSettings _settings;

		public event OnProofOfPlay OnProofOfPlay;

		public WebSocketProofOfPlay(IWebSocket loggerWebSocket, PlayerSettings settings, string path)
		{
			_loggerWebSocket = loggerWebSocket;
			_settings = settings;
			_handler = loggerWebSocket.GetHandlerForPath(path);
			_handler.OnMessage += OnMessageReceived;
		}

		public class PoPMessage : IProofOfPlayMessage
		{
			[JsonProperty(PropertyName = "source")]
			public string Source { get; set; }
			/// <summary>
			/// Raw JSON strings; Time and Id parse them on each read and give null when parsing
			/// fails.
			/// </summary>
			[JsonProperty(PropertyName = "time")]
			public string _time { get; set; }
			[JsonIgnore]
			public DateTime? Time { get { DateTime time; if (DateTime.TryParse(_time, out time)) return time; return null; } }
			[JsonProperty(PropertyName = "id")]
			public string _id { get; set; }
			[JsonIgnore]
			public Guid? Id { get { Guid id; if (Guid.TryParse(_id, out id)) return id; return null; } }
			[JsonProperty(PropertyName = "type")]
			public PoPType Type { get; set; }

			public static PoPMessage FromJson(string json)
			{
				return JsonConvert.DeserializeObject<PoPMessage>(json);
			}
		}

		private bool PoPMessageIsValid(PoPMessage msg)
		{
			if (msg != null
					&& msg.Source == SUPPORTED_SOURCE
					&& msg.Id != null
					&& msg.Time != null)
			{
				return true;
			}
			return false;
		}

		private void OnMessageReceived(string json, Action<string> respond)
		{
			var msg = PoPMessage.FromJson(json);
			if (PoPMessageIsValid(msg))
			{
				if (OnProofOfPlay != null)
				{
					// Subscribers run on the thread pool so that the socket's receive path is not
					// held; the null check inside covers subscribers removed before the task runs.
					Task.Run(() =>
					{
						OnProofOfPlay?.Invoke(msg);
					});
					// No response needed
				}
			}
		}
	}
}
