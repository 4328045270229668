/*
 * Checks the two texts the launcher builds from a PlayerSettings object: the settings JSON from
 * JSONGenerator and the player's command line from ParametersGenerator.
 */
using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace DallaRo.Tests
{
	public class GeneratorTests
	{
		[Fact]
		public void SettingsJsonJoinsUrlsAndLeavesOutNulls()
		{
			var settings = new PlayerSettings
			{
				ClientId = new Guid("11111111-2222-3333-4444-555555555555"),
				LoggingWebSocketBaseUrl = "ws://localhost:1",
				EventLoggerWebSocketUrlPath = "/log",
				ProofOfPlayWebSocketUrlPath = "/PoP",
				CommandInterfaceWebSocketUrlPath = "/cmd",
				WebServiceBaseUrl = "https://s",
				LogPostingWebServiceBaseUrl = "http://l",
				ScreenLayout = new Rectangle(1, 2, 3, 4),
				Version = "1.2",
				UniqueComputerId = "pc",
			};
			Assert.Equal("{\"clientId\":\"11111111-2222-3333-4444-555555555555\",\"eventLogUrl\":\"ws://localhost:1/log\",\"displayLogUrl\":\"ws://localhost:1/PoP\","
				+ "\"serviceUrl\":\"https://s\",\"commandInterfaceUrl\":\"ws://localhost:1/cmd\",\"logPostServiceUrl\":\"http://l\","
				+ "\"playerPos\":{\"top\":2,\"left\":1,\"width\":3,\"height\":4},\"version\":\"1.2\",\"computername\":\"pc\"}", JSONGenerator.GetJson(settings));
			// With nothing set, null values are left out of the JSON, but the three joined URLs
			// still appear as empty strings.
			Assert.Equal("{\"eventLogUrl\":\"\",\"displayLogUrl\":\"\",\"commandInterfaceUrl\":\"\"}", JSONGenerator.GetJson(new PlayerSettings()));
		}

		[Fact]
		public void CommandLineQuotesValuesAndAppendsParamsTxt()
		{
			var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
			var settings = new PlayerSettings { LauncherFolderPath = folder, PlayerSettingsFilePath = "/t/s.json" };
			// With no params.txt in the folder and only the settings path set, just the fixed
			// options come out.
			Assert.Equal("--mqmode=jsclient --enable-media-stream --jsclientsettings=/t/s.json", ParametersGenerator.GetParameters(settings));

			// The lines of params.txt are trimmed and blank ones dropped, so "  --x  " becomes
			// --x; these options come last.
			File.WriteAllText(Path.Combine(folder, "params.txt"), "  --x  \n\n   \n--y=1\n");
			settings.ClientId = Guid.Empty;
			settings.AssetsFolderPath = @"C:\My Data";
			settings.JsClientFolderPath = "a=b";
			settings.EscToExit = settings.DebugMode = settings.NoSandBox = settings.NoSwipeHistory = true;
			// Now every option is set, and each one appears in this fixed order. "C:\My Data" and
			// "a=b" are quoted while /t/s.json is not, and the second argument, true, adds
			// --no-restart-on-failure.
			Assert.Equal("--mqmode=jsclient --enable-media-stream --datapath=\"C:\\My Data\" --localhostpath=\"a=b\" --htvsettings=/t/s.json --jsclientsettings=/t/s.json"
				+ " --esc-to-exit --enable-dev-tools --no-sandbox --overscroll-history-navigation=0 --no-restart-on-failure --x --y=1",
				ParametersGenerator.GetParameters(settings, true));
		}
	}
}
