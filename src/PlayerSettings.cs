/*
 * Holds the launch settings as plain properties: RunMQPlayer fills them, plugins may change them,
 * and then they are written as JSON and turned into the player's command-line parameters.
 */
using Jaltevik.MQPlayer.Interfaces;
using System;
using System.Drawing;

namespace DallaRo
{
	class PlayerSettings : IPlayerSettings
	{
		/// <summary>
		/// Null when the configured client id is blank.
		/// </summary>
		public Guid? ClientId { get; set; }
		public string LauncherFolderPath { get; set; }
		public string AssetsFolderPath { get; set; }
		public string JsClientFolderPath { get; set; }
		public string PlayerSettingsFilePath { get; set; }
		public string LogPostingWebServiceBaseUrl { get; set; }
		public string WebServiceBaseUrl { get; set; }
		public int WebSocketPort { get; set; }
		public string LoggingWebSocketBaseUrl { get; set; }
		public string EventLoggerWebSocketUrlPath { get; set; }
		public string ProofOfPlayWebSocketUrlPath { get; set; }
		public string CommandInterfaceWebSocketUrlPath { get; set; }
		public bool DebugMode { get; set; }
		public bool NoSandBox { get; set; }
		public bool NoSwipeHistory { get; set; }
		public bool EscToExit { get; set; }

		/// <summary>
		/// GetPlayerSettings sets neither ScreenLayout nor UniqueComputerId, so they stay null
		/// unless something else assigns them.
		/// </summary>
		public Rectangle? ScreenLayout { get; set; }
		public string Version { get; set; }
        public string UniqueComputerId { get; set; }
    }
}
