using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DallaRo.Tests
{
	/// <summary>
	/// A copy of the built launcher and the player stand-in in a folder of its own, run under Mono
	/// as the start command runs it; TEMP and %ProgramData% point into that folder.
	/// </summary>
	class Launcher
	{
		public readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dallaro-" + Guid.NewGuid())).FullName;
		public string Temp => Directory.CreateDirectory(Path.Combine(Folder, "temp")).FullName;
		public string Assets => Path.Combine(Folder, "DallaRo", "Assets");

		public Launcher()
		{
			foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
				File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
		}

		public void Config(string find, string replace)
		{
			var path = Path.Combine(Folder, "DallaRo.exe.config");
			File.WriteAllText(path, File.ReadAllText(path).Replace(find, replace));
		}

		public string Run(params string[] args)
		{
			var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Folder, "DallaRo.exe") + "\" " + string.Join(" ", args))
			{
				WorkingDirectory = "/",
				UseShellExecute = false,
				RedirectStandardOutput = true,
			};
			start.EnvironmentVariables["TEMP"] = start.EnvironmentVariables["TMPDIR"] = Temp;
			start.EnvironmentVariables["ProgramData"] = Folder;
			start.EnvironmentVariables["MONO_IOMAP"] = "all";
			using (var process = Process.Start(start))
			{
				var output = process.StandardOutput.ReadToEndAsync();
				Assert.True(process.WaitForExit(120000), "the launcher did not end");
				Assert.Equal(0, process.ExitCode);
				return output.Result;
			}
		}
	}
}
