/*
 * Registers the test assembly as a plugin through the Unity section of the copied config. It then
 * checks, from the output and a log file, that the plugin edits the settings, receives proof of
 * play and is disposed.
 */
using Jaltevik.MQPlayer.Interfaces;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace DallaRo.Tests
{
	/// <summary>
	/// The test assembly is named Plugin.Tests, so beside DallaRo.exe it is the plugin "Tests".
	/// </summary>
	public class TestPlugin : IPlugin
	{
		/// <summary>
		/// Inside the launcher process this resolves to the Launcher's Temp folder, because Run
		/// points TEMP and TMPDIR there.
		/// </summary>
		static readonly string Log = Path.Combine(Path.GetTempPath(), "plugin.log");

		public TestPlugin(IProofOfPlay proofOfPlay, IWebSocket webSocket)
		{
			proofOfPlay.OnProofOfPlay += message => File.AppendAllText(Log, $"pop {message.Type}\n");
			webSocket.GetHandlerForPath("plugin");
		}

		public async Task ModifyPlayerSettings(IPlayerSettings settings)
		{
			// The version set after this delay still reaches the printed JSON, so the launcher
			// awaits the task before it writes the settings.
			await Task.Delay(500);
			settings.Version = "from-plugin";
			settings.NoSwipeHistory = true;
		}

		public void Dispose() => File.AppendAllText(Log, "disposed\n");
	}

	public class PluginTests
	{
		[Fact]
		public void ConfiguredPluginChangesSettingsAndUnconfiguredOneIsSkipped()
		{
			var launcher = new Launcher();
			// This DLL has the plugin naming but no container in the config, and the run must
			// still exit with code 0.
			File.WriteAllBytes(Path.Combine(launcher.Folder, "Plugin.Skipped.dll"), new byte[0]);
			File.WriteAllText(Path.Combine(launcher.Folder, "params.txt"), "--stand-in-wait=1");
			launcher.Config("</unity>", "<container name=\"Tests\"><register type=\"Jaltevik.MQPlayer.Interfaces.IPlugin, Jaltevik.MQPlayer.Interfaces\""
				+ " mapTo=\"DallaRo.Tests.TestPlugin, Plugin.Tests\" name=\"Tests\" /></container></unity>");
			var output = launcher.Run();

			Assert.Contains(",\"version\":\"from-plugin\"}", output);
			Assert.Contains("--overscroll-history-navigation=0", output);
			Assert.Equal("pop Start\ndisposed\n", File.ReadAllText(Path.Combine(launcher.Temp, "plugin.log")));
		}
	}
}
