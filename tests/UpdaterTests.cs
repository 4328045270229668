/*
 * Tests Updater, which takes a package from pacs/progpacs that its history file does not list. It
 * writes a batch file that installs the package and starts the launcher again, and it records the
 * install in the history. Each test uses its own assets folder under the temp path.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace DallaRo.Tests
{
	public class UpdaterTests
	{
		readonly string assets = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		DirectoryInfo Packs => new DirectoryInfo(Path.Combine(assets, "pacs", "progpacs"));
		FileInfo History => new FileInfo(Path.Combine(assets, "ini", "splist.ini"));

		Updater NewUpdater() => new Updater(Packs, History, "\"/opt/app/DallaRo.exe\" /DELAY 5");

		FileInfo Package(string name)
		{
			// The pause spaces out creation times, so the package written first is surely the
			// older one.
			Thread.Sleep(20);
			File.WriteAllText(Path.Combine(Packs.FullName, name), "");
			return new FileInfo(Path.Combine(Packs.FullName, name));
		}

		// Windows' shell is not here, so starting the .bat fails after it and the history are written.
		static string InstallAndReadBat(Updater updater)
		{
			var before = Directory.GetFiles(Path.GetTempPath(), "*.bat");
			Assert.Throws<Win32Exception>(() => updater.Update());
			return File.ReadAllText(Directory.GetFiles(Path.GetTempPath(), "*.bat").Except(before).Single());
		}

		[Fact]
		public void OldestNewPackageIsInstalledByBat()
		{
			var updater = NewUpdater();
			// The constructor creates the history file, and also the packages folder, which
			// Package writes into without creating it.
			Assert.True(History.Exists);
			var older = Package("pack 100%.MSI");
			Package("another.MSI");

			var bat = InstallAndReadBat(updater);
			// Only the oldest new package is installed. Its "%" is doubled for the batch file, and
			// the start line takes its /D folder from the exe path in the command line.
			Assert.Equal("@echo off\nmsiexec.exe /i \"" + older.FullName.Replace("%", "%%") + "\" /qb-!\nstart \"Player\" /D \"/opt/app\" /MIN \"/opt/app/DallaRo.exe\" /DELAY 5\n", bat);
			// Each install adds one history line: the file name and its creation time in
			// round-trip format.
			Assert.Equal("pack 100%.MSI " + older.CreationTime.ToString("o") + "\n", File.ReadAllText(History.FullName));
		}

		[Fact]
		public void PackageInHistoryIsSkipped()
		{
			var updater = NewUpdater();
			var installed = Package("pack one.MSI");
			// The name is matched regardless of case, so this package counts as installed, and
			// Update returns true without starting a batch file.
			File.WriteAllText(History.FullName, "PACK ONE.msi " + installed.CreationTime.ToString("o") + "\n");
			Assert.True(updater.Update());

			var copiedAgain = Package("copied again.MSI");
			// The same name with a creation time one second off counts as a new package, so it is
			// installed again.
			File.AppendAllText(History.FullName, "copied again.MSI " + copiedAgain.CreationTime.AddSeconds(-1).ToString("o") + "\n");
			Assert.Contains("copied again.MSI", InstallAndReadBat(updater));
			// That install was added to the history, so nothing is left to install.
			Assert.True(updater.Update());
		}
	}
}
