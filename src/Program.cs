/*
 * Launches the player executable and keeps it running. Main applies an optional start delay.
 * RunMQPlayer then loads the Unity configuration and the plugin configurations, builds the
 * PlayerSettings, runs the updater, and starts the support services and an echo WebSocket. Plugins
 * may change the settings before they are written as JSON to the temp folder and turned into
 * command-line parameters. The player process is started again each time the restart marker file
 * in %TEMP% exists after it exits, with at most one retry that first clears volatile CEF cache
 * folders.
 */
using Jaltevik.MQPlayer.Interfaces;
using Unity;
using Microsoft.Practices.Unity.Configuration;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DallaRo
{
	static class Program
	{
		const string TempSettingsFilename = "MQPlayerSettings.json";
		const string RestartPlayerTmpFilename = @"%TEMP%\Dise_RestartPlayer.tmp";
		const string TempMqCefFolderName = "TempMqCef";

		[STAThread]
		static void Main(string[] args)
		{
			try
			{
				// Flags match in any letter case. With "/delay 30" the launcher waits 30 seconds
				// before starting: in a DelayStartWindow when "/showdelaywindow" is also given,
				// otherwise by sleeping.
				if (args.Select(a => a.ToLowerInvariant()).Contains("/delay"))
				{
					var showWindow = args.Select(a => a.ToLowerInvariant()).Contains("/showdelaywindow");
					for (int n = 0; n < args.Length; n++)
					{
						if (args[n].ToLowerInvariant() != "/delay") continue;
						var secondsIndex = n + 1;
						// Only the first "/delay" followed by a parsable non-zero integer is used;
						// a "/delay" without one is skipped and the search goes on through later
						// arguments.
						if (secondsIndex < args.Length && int.TryParse(args[secondsIndex], out var secondsDelay) && secondsDelay != 0)
						{
							if (showWindow)
							{
								Application.Run(new DelayStartWindow(secondsDelay));
							}
							else
							{
								Thread.Sleep(TimeSpan.FromSeconds(secondsDelay));
							}
							break;
						}
					}
				}
				RunMQPlayer(args).GetAwaiter().GetResult();
			}
			catch (Exception e)
			{
				// Any exception from the delay, settings, updater or launch loop ends the launcher
				// with a message box that shows the full exception.
				MessageBox.Show(e.ToString(), "Error");
			}
		}

		static async Task RunMQPlayer(string[] args)
		{
			// exe full path
			var exeFullName = Assembly.GetExecutingAssembly().GetName().CodeBase.Replace("file:///", string.Empty).Replace('/', '\\');
			// exe folder path
			var exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase).Replace("file://", string.Empty).Replace("file:/", string.Empty).Replace("file:\\", string.Empty);
			// Must be set before GetPlayerSettings reads InstalledVersion, because it picks the
			// registry key; it is true when any folder in the exe path is named BrivaVia in any
			// letter case.
			_isMQVersion = (exePath.Split('/', '\\').Any(p => p.ToUpper() == "BRIVAVIA"));

			//*****
			IUnityContainer container = new UnityContainer();
			container.LoadConfiguration();
			container = container.CreateChildContainer();
			// Load plugins
			var plugins = new DirectoryInfo(exePath).EnumerateFiles("Plugin.*.dll").Select(fi => fi.Name.Substring("Plugin.".Length, fi.Name.Length - "Plugin.".Length - ".dll".Length));
			foreach (var plugin in plugins)
			{
				try
				{
					// A plugin whose configuration fails to load is skipped silently.
					container.LoadConfiguration(plugin);
				}
				catch { }
			}
			//*****
			// parse args
			args = (args ?? new string[0]).Select(v => v.ToUpper()).ToArray();
			var isDebug = args.Any(v => v == "/DEBUG");
			var useSandBox = !args.Any(v => v == "/NOSANDBOX");
			var noSwipeHistory = args.Any(v => v == "/NOSWIPEHISTORY");
			//******
			// WebSocket port for local coms (logging, commands, etc)
			var wsPort = DallaRo.Properties.Settings.Default.LocalWebSocketPort;
			//******
            var settings = GetPlayerSettings(isDebug, useSandBox, noSwipeHistory, exePath, wsPort);
			//**********
			// Autoupdate
			using (var updater = new Updater(
				new DirectoryInfo(Path.Combine(settings.AssetsFolderPath, "pacs\\progpacs")),
				new FileInfo(Path.Combine(settings.AssetsFolderPath, "ini\\splist.ini")),
				string.Join(" ", new string[] { $@"""{exeFullName}""" }.Concat(args))))
			{
				// When Update returns false the launcher ends without starting the player.
				if (!updater.Update()) return;
			}
			//**********
			// Other services
			using (var supportServices = new SupportServices(settings, container))
			{
				using (var echoWebSocket = new EchoWebSocket(DallaRo.Properties.Settings.Default.EchoWebSocketPort))
				{
					// Every plugin's ModifyPlayerSettings finishes before the JSON file and the
					// parameters are produced, so their changes reach the player.
					await Task.WhenAll(supportServices.Plugins.Select(p => p.ModifyPlayerSettings(settings))).ConfigureAwait(false);

					echoWebSocket.Start();

					// Write out JSON
					using (var w = new StreamWriter(settings.PlayerSettingsFilePath))
					{
						w.Write(JSONGenerator.GetJson(settings));
					}

					var launchExe = DallaRo.Properties.Settings.Default.LaunchExe;
					// If relative, make relative to here
					if (!Path.IsPathRooted(launchExe))
					{
						launchExe = Path.Combine(exePath, launchExe);
					}
					var parameters = ParametersGenerator.GetParameters(settings);
					var isTemporaryCefCacheRetry = false;
					Trace.WriteLine($"DallaRo: Command line: {launchExe} {parameters}");
					// The marker file is read as a request to run the player again: if it exists
					// after the player exits, the loop repeats.
					var tmp = new FileInfo(Environment.ExpandEnvironmentVariables(RestartPlayerTmpFilename));
					// A marker left over from an earlier launcher run makes the first pass the
					// cache-clearing retry.
					var restart = tmp.Exists;
					do
					{
						var runParameters = parameters;
						// The cache-clearing retry happens at most once per launcher run: it waits
						// 2 seconds, deletes the volatile CEF cache folders and builds parameters
						// with the retry flag; every later pass uses the normal parameters.
						if (restart && !isTemporaryCefCacheRetry)
						{
							isTemporaryCefCacheRetry = true;
							restart = false;
							Thread.Sleep(TimeSpan.FromSeconds(2));
							ClearVolatileCefCache(Path.Combine(settings.AssetsFolderPath, TempMqCefFolderName));
							runParameters = ParametersGenerator.GetParameters(settings, isTemporaryCefCacheRetry);
						}
						// Delete the file ourselves
						tmp.Delete();
						var process = Process.Start(launchExe, runParameters);
						process.WaitForExit();
						// Check existence of the tmp file in temp folder
						tmp.Refresh();
						// If the exit code is not zero - the player or the scren capturing crashed.
						// Just restart everything in such case, there's no other smart logic here
						if (!isTemporaryCefCacheRetry && tmp.Exists && (process.ExitCode != 0))
						{
							restart = true;
						}
						// On the retry run, bail out on error
						if (isTemporaryCefCacheRetry && process.ExitCode != 0)
						{
							break;
						}
					} while (tmp.Exists);
				}
			}
		}

		static readonly string[] VolatileCefCacheDirectories = new[]
		{
			"Cache", "Code Cache", "GPUCache", "DawnCache", "DawnWebGPUCache", "DawnGraphiteCache",
			"GrShaderCache", "ShaderCache", "BrowserMetrics",
		};

		/// <summary>
		/// Deletes only the immediate subfolders of cachePath whose names match
		/// VolatileCefCacheDirectories, ignoring case; other folders and files stay. A missing
		/// folder returns at once, and failures to list or delete are traced, not thrown, so a
		/// locked folder does not stop the launch.
		/// </summary>
		static void ClearVolatileCefCache(string cachePath)
		{
			if (!Directory.Exists(cachePath))
			{
				return;
			}

			DirectoryInfo[] directories;
			try
			{
				directories = new DirectoryInfo(cachePath).GetDirectories();
			}
			catch (Exception e)
			{
				Trace.WriteLine("DallaRo: Could not enumerate volatile CEF cache " + cachePath + ": " + e.Message);
				return;
			}

			foreach (var directory in directories)
			{
				if (!VolatileCefCacheDirectories.Any(name => string.Equals(name, directory.Name, StringComparison.OrdinalIgnoreCase)))
				{
					continue;
				}

				try
				{
					directory.Delete(true);
				}
				catch (Exception e)
				{
					Trace.WriteLine("DallaRo: Could not remove volatile CEF cache " + directory.FullName + ": " + e.Message);
				}
			}
		}

		static PlayerSettings GetPlayerSettings(bool isDebug, bool useSandBox, bool noSwipeHistory, string exePath, int wsPort)
		{
			return new PlayerSettings
			{
				ClientId = string.IsNullOrWhiteSpace(DallaRo.Properties.Settings.Default.PritavelClientId) ? (Guid?)null : new Guid(DallaRo.Properties.Settings.Default.PritavelClientId),
				LauncherFolderPath = exePath,
				WebSocketPort = wsPort,
                LoggingWebSocketBaseUrl = $"ws://localhost:{wsPort}",
				EventLoggerWebSocketUrlPath = "/log",
				ProofOfPlayWebSocketUrlPath = "/PoP",
				CommandInterfaceWebSocketUrlPath = "/cmd",
				JsClientFolderPath = exePath,
				PlayerSettingsFilePath = Path.Combine(Path.GetTempPath(), TempSettingsFilename),
				WebServiceBaseUrl = "https://cms.example/playerws/JsonClientService.svc/GetChannel",
				LogPostingWebServiceBaseUrl = "http://cms.example/playerws/ClientService.svc/PostDisplayLog",
				AssetsFolderPath = Environment.ExpandEnvironmentVariables(DallaRo.Properties.Settings.Default.AssetsFolderPath),
				EscToExit = true,
				DebugMode = isDebug,
				NoSandBox = !useSandBox,
				NoSwipeHistory = noSwipeHistory,
				Version = InstalledVersion,
			};
		}

        /// <summary>
        /// Starts as true and is reassigned in RunMQPlayer before the settings are built.
        /// </summary>
        private static bool _isMQVersion = true;
		/// <summary>
		/// Reads the Version string from the current user's registry key chosen by _isMQVersion; a
		/// missing key, a non-string value or any exception gives null.
		/// </summary>
		public static string InstalledVersion
		{
			get
			{
				try
				{
					var keyName = _isMQVersion ? @"Software\BrivaVia\Player" : @"Software\Dorvolin\Player";
					const string valueName = "Version";
					using (var key = Registry.CurrentUser.OpenSubKey(keyName))
					{
						if (key == null)
						{
							return null;
						}
						var val = key.GetValue(valueName);
						return val as string;
					}
				}
				catch
				{
					return null;
				}
			}
		}
	}
}
