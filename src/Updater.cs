/*
 * Installs pending MSI packages from a folder before the player runs and records each one in a
 * history file. Update compares the folder's MSI files, oldest first, against history entries. The
 * first unrecorded package is written to the history and installed through a temporary batch file
 * that runs msiexec and then restarts the player. Update then returns false, so the caller does
 * not start the player itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace DallaRo
{
  /// <summary>
  /// Performs update of the player before its start.
  /// </summary>
  class Updater : IDisposable
  {
    struct InstalledFile
    {
      public string Filename;
      public DateTime Created;
    }

    DirectoryInfo progPacksFolder;

    FileInfo historyFile;

    string exePathWithArgs;

    public Updater(DirectoryInfo progPacksFolder, FileInfo historyFile, string exePathWithArgs)
    {
      this.progPacksFolder = progPacksFolder;

      this.historyFile = historyFile;

      this.exePathWithArgs = exePathWithArgs;

      if (!progPacksFolder.Exists)
        progPacksFolder.Create();

      if (!historyFile.Directory.Exists)
        historyFile.Directory.Create();

      // Creating an empty history file lets GetPreviousUpdates open it on the first run.
      if (!historyFile.Exists)
        using (historyFile.CreateText()) { }
    }

    public bool Update()
    {
      var prev = GetPreviousUpdates().ToArray();

      foreach (var msiFI in progPacksFolder.GetFiles("*.MSI").OrderBy(fi => fi.CreationTime))
        if (!prev.Any(pi =>
        {
          var fn = Path.GetFileName(pi.Filename);
          // A package counts as installed only when both its name, ignoring case, and its creation
          // time match an entry, so a replaced file with the same name is installed again.
          return string.Compare(msiFI.Name, fn, true) == 0 && pi.Created == msiFI.CreationTime;
        }))
        {
          InstallUpdate(msiFI);

          // no need run the player, msi installation will run it again
          return false;
        }

      return true;
    }

    private void InstallUpdate(FileInfo msiFI)
    {
      var batPath = Path.Combine(Path.GetTempPath(), string.Format("{0}.bat", Guid.NewGuid()));

      // MSI will close current running instance of the Player, so we need to install update and then run it
      using (var fs = new StreamWriter(batPath))
      {
        // The path must start with a quoted executable: for "C:\App\Player.exe" -x this gives
        // C:\App\Player.exe and the working folder C:\App.
        var pathToWork = new String(exePathWithArgs.Skip(1).TakeWhile(c => c != '"').ToArray());
        var dirToWork = Path.GetDirectoryName(pathToWork);
        fs.WriteLine("@echo off");
        // Percent signs are doubled so that cmd does not read them as variable references in the
        // batch file.
        fs.WriteLine(@"msiexec.exe /i """ + msiFI.FullName.Replace("%", "%%") + @""" /qb-!");
        // no need set STARTMINIMIZED property - this has no sense because MSI creates shortcuts, and now we run Player directly
        fs.WriteLine("start \"Player\" /D \"" + dirToWork + "\" /MIN " + exePathWithArgs);
      }

      // The entry is written before the batch starts, so this package is not offered again even if
      // installing it fails.
      using (var fs = historyFile.AppendText())
        fs.WriteLine(msiFI.Name + " " + msiFI.CreationTime.ToString("o"));

      LaunchBat(batPath);
    }

    private void LaunchBat(string batPath)
    {
      new Process() { StartInfo = new ProcessStartInfo() { FileName = batPath, UseShellExecute = true, WindowStyle = ProcessWindowStyle.Minimized, CreateNoWindow = true } }.Start();
    }

    IEnumerable<InstalledFile> GetPreviousUpdates()
    {
      using (var sr = new StreamReader(historyFile.FullName))
      {
        string line;
        while ((line = sr.ReadLine()) != null)
        {
          line = line.Trim();
          // The last space-separated token is the round-trip timestamp and the rest is rejoined as
          // the file name, so names containing spaces survive.
          var tokens = line.Split(' ');
          if (line != "" && tokens.Length >= 2)
            yield return new InstalledFile()
            {
              Filename = string.Join(" ", tokens.Take(tokens.Length - 1)),
              Created = DateTime.Parse(tokens.LastOrDefault())
            };
        }
      }
    }

    public void Dispose() { }
  }
}
