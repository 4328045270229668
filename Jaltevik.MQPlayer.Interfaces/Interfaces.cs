using System;
using System.Drawing;
using System.Threading.Tasks;

namespace Jaltevik.MQPlayer.Interfaces
{
	/// <summary>
	/// The settings the launcher hands to the player; plugins may change them before the settings
	/// JSON and the command line are built.
	/// </summary>
	public interface IPlayerSettings
	{
		Guid? ClientId { get; set; }
		string LauncherFolderPath { get; set; }
		string AssetsFolderPath { get; set; }
		string JsClientFolderPath { get; set; }
		string PlayerSettingsFilePath { get; set; }
		string LogPostingWebServiceBaseUrl { get; set; }
		string WebServiceBaseUrl { get; set; }
		int WebSocketPort { get; set; }
		string LoggingWebSocketBaseUrl { get; set; }
		string EventLoggerWebSocketUrlPath { get; set; }
		string ProofOfPlayWebSocketUrlPath { get; set; }
		string CommandInterfaceWebSocketUrlPath { get; set; }
		bool DebugMode { get; set; }
		bool NoSandBox { get; set; }
		bool NoSwipeHistory { get; set; }
		bool EscToExit { get; set; }
		Rectangle? ScreenLayout { get; set; }
		string Version { get; set; }
		string UniqueComputerId { get; set; }
	}

	/// <summary>
	/// A plugin resolved from the launcher's container; it is disposed when the launcher ends.
	/// </summary>
	public interface IPlugin : IDisposable
	{
		Task ModifyPlayerSettings(IPlayerSettings settings);
	}

	/// <summary>
	/// Called with each message a session sends on the handler's path; respond answers that session
	/// alone.
	/// </summary>
	public delegate void OnHandlerMessage(string message, Action<string> respond);

	public interface IWebSocketHandler
	{
		event OnHandlerMessage OnMessage;
		string Path { get; set; }
		/// <summary>
		/// Sends the message to every session connected on the handler's path.
		/// </summary>
		void SendMessage(string message);
	}

	public interface IWebSocket
	{
		IWebSocketHandler GetHandlerForPath(string path);
		void UnregisterHandler(IWebSocketHandler handler);
	}

	public enum PoPType
	{
		Unknown,
		Start,
		End,
	}

	public interface IProofOfPlayMessage
	{
		string Source { get; }
		DateTime? Time { get; }
		Guid? Id { get; }
		PoPType Type { get; }
	}

	public delegate void OnProofOfPlay(IProofOfPlayMessage message);

	public interface IProofOfPlay
	{
		event OnProofOfPlay OnProofOfPlay;
	}
}
