/*
 * Builds the single command-line string passed to the player. GetParameters collects flags and
 * name-value pairs from PlayerSettings and quotes values that need it. It then appends every
 * non-blank line of params.txt from the launcher folder unchanged, so extra switches can be
 * supplied without changing code. The one-argument overload calls the two-argument one with
 * recovery mode off.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DallaRo
{
  /// <summary>
  /// Generates settings string for Player.
  /// </summary>
  internal static class ParametersGenerator
  {
    const string Mode = "jsclient";
    const string DirectParametersFilename = "params.txt";
    /// <summary>
    /// Returns entire (internal and optional user-configurable) list of parameters for BrivaVia Player.
    /// </summary>
    public static string GetParameters(PlayerSettings settings)
    {
      return GetParameters(settings, false);
    }
    public static string GetParameters(PlayerSettings settings, bool recoveryMode)
    {
      // Each key may be added only once, since Dictionary.Add throws on a duplicate; a null value
      // marks a bare flag with no "=value".
      var pairs = new Dictionary<string, string>
      {
        {ParamNames.MqMode, Mode},
        {ParamNames.EnableMediaStreaming, null},
      };
      if (!string.IsNullOrEmpty(settings.AssetsFolderPath))
        pairs.Add(ParamNames.AssetsPath, settings.AssetsFolderPath);
      if (!string.IsNullOrEmpty(settings.JsClientFolderPath))
        pairs.Add(ParamNames.JsClientPath, settings.JsClientFolderPath);
      if (!string.IsNullOrEmpty(settings.PlayerSettingsFilePath))
      {
        // When a client id is set, the same path is passed under both settings switches; otherwise
        // it goes only under --jsclientsettings.
        if (settings.ClientId != null)
          pairs.Add(ParamNames.PlayerSettingsPath, settings.PlayerSettingsFilePath);
        pairs.Add(ParamNames.JSClientSettingsPath, settings.PlayerSettingsFilePath);
      }
      if (settings.EscToExit)
        pairs.Add(ParamNames.EscToExit, null);
      if (settings.DebugMode)
        pairs.Add(ParamNames.DebugMode, null);
      if (settings.NoSandBox)
        pairs.Add(ParamNames.NoSandBox, null);
      if (settings.NoSwipeHistory)
        pairs.Add(ParamNames.NoSwipeHistory, null);
      if (recoveryMode)
        pairs.Add(ParamNames.NoRestartOnFailure, null);

      var parameters = pairs
        .Select(o =>
        {
          var val = o.Value;
          // Values that are empty or contain whitespace or '=' are wrapped in double quotes: the
          // path C:\My Data yields --datapath="C:\My Data", while C:\Data yields
          // --datapath=C:\Data.
          if (val != null && (val == string.Empty || val.Any(char.IsWhiteSpace) || val.Contains('=')))
            val = "\"" + val + "\"";
          return string.Format("{0}{1}", o.Key, val == null ? string.Empty : string.Format("={0}", val));
        })
        .Concat(ReadDirectParams(Path.Combine(settings.LauncherFolderPath, DirectParametersFilename), null));

      return string.Join(" ", parameters.ToArray());
    }

    private static IEnumerable<string> ReadDirectParams(string filePath, string additionalCefParams)
    {
      // Lines from the file follow any extra text given here; the newline inserted before the file
      // contents keeps them on separate lines and yields an empty line that the loop below skips.
      var text = additionalCefParams ?? "";
      if (File.Exists(filePath))
      {
        using (StreamReader sr = new StreamReader(filePath))
        {
          text += System.Environment.NewLine + sr.ReadToEnd();
        }
      }
      using (var sr = new StringReader(text))
      {
        string line;
        while ((line = sr.ReadLine()) != null)
        {
          if (!string.IsNullOrEmpty(line))
          {
            // Each remaining line, trimmed, becomes one whole argument; it is neither quoted nor
            // split.
            line = line.Trim();
            if (line != string.Empty)
              yield return line;
          }
        }
      }
    }

    static class ParamNames
    {
      public const string MqMode = "--mqmode";
      public const string EscToExit = "--esc-to-exit";
      public const string DebugMode = "--enable-dev-tools";
      public const string AssetsPath = "--datapath";
      public const string JsClientPath = "--localhostpath";
      public const string PlayerSettingsPath = "--htvsettings";
      public const string JSClientSettingsPath = "--jsclientsettings";
      public const string IsAliveLocalUdpPort = "--htvwdog";
      public const string StartStopUdpPort = "--htv-udp-port";      
      public const string NoSandBox = "--no-sandbox";
      public const string EnableMediaStreaming = "--enable-media-stream";
      public const string NoSwipeHistory = "--overscroll-history-navigation=0";
      public const string NoRestartOnFailure = "--no-restart-on-failure";
    }
  }
}
