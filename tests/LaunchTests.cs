using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace DallaRo.Tests
{
	public class LaunchTests
	{
		static string[] Runs(string output) => Regex.Matches(output, "player: command line: (.*)").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();

		[Fact]
		public void PlayerGetsSettingsJsonAndCommandLine()
		{
			var launcher = new Launcher();
			File.WriteAllText(Path.Combine(launcher.Folder, "params.txt"), "--from-params-txt\n");
			// Fills the client id into the copied config, where PritavelClientId is empty by
			// default.
			launcher.Config("<setting name=\"PritavelClientId\" serializeAs=\"String\">\n        <value />", "<setting name=\"PritavelClientId\" serializeAs=\"String\">\n        <value>11111111-2222-3333-4444-555555555555</value>");
			var output = launcher.Run("/debug", "/nosandbox");

			var run = Assert.Single(Runs(output));
			var json = Path.Combine(launcher.Temp, "MQPlayerSettings.json");
			// /debug and /nosandbox give --enable-dev-tools and --no-sandbox, and --esc-to-exit
			// appears without any switch. --localhostpath gets the folder without its leading "/",
			// and the params.txt option comes last.
			Assert.Equal($"--mqmode=jsclient --enable-media-stream --datapath={launcher.Assets} --localhostpath={launcher.Folder.TrimStart('/')} --htvsettings={json} --jsclientsettings={json}"
				+ " --esc-to-exit --enable-dev-tools --no-sandbox --from-params-txt", run);
			Assert.Contains("player: settings: {\"clientId\":\"11111111-2222-3333-4444-555555555555\",\"eventLogUrl\":\"ws://localhost:8181/log\"", output);
			Assert.Contains("player: reply: {\"success\":true}", output);
		}

		[Fact]
		public void CrashWithMarkerRetriesOnceOnClearedCache()
		{
			var launcher = new Launcher();
			var cache = Path.Combine(launcher.Assets, "TempMqCef");
			Directory.CreateDirectory(Path.Combine(cache, "GPUCache"));
			Directory.CreateDirectory(Path.Combine(cache, "code cache"));
			Directory.CreateDirectory(Path.Combine(cache, "Local Storage"));
			// Exit code 3 together with the leftover marker makes the launcher retry once.
			File.WriteAllText(Path.Combine(launcher.Folder, "params.txt"), "--stand-in-exit-code=3\n--stand-in-leave-marker\n");
			var runs = Runs(launcher.Run());

			Assert.Equal(2, runs.Length);
			Assert.DoesNotContain("--no-restart-on-failure", runs[0]);
			Assert.Contains("--no-restart-on-failure", runs[1]);
			// Between the two runs the cache folders were deleted, all but Local Storage.
			Assert.Equal(new[] { "Local Storage" }, Directory.GetDirectories(cache).Select(Path.GetFileName));

			// A marker left from before makes the first run the retry; a clean exit ends the loop.
			File.WriteAllText(Path.Combine(launcher.Folder, "params.txt"), "");
			runs = Runs(launcher.Run());
			Assert.Contains("--no-restart-on-failure", Assert.Single(runs));
			Assert.False(File.Exists(Path.Combine(launcher.Temp, "Dise_RestartPlayer.tmp")));
		}

		[Fact]
		public void DelayWindowFillsThenLaunchGoesOn()
		{
			var launcher = new Launcher();
			var watch = Stopwatch.StartNew();
			Assert.Single(Runs(launcher.Run("/delay", "2", "/showdelaywindow")));
			// "/delay 2" holds back the single player start by at least two seconds.
			Assert.InRange(watch.Elapsed.TotalSeconds, 2, 30);
		}
	}
}
