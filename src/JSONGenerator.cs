/*
 * Builds the JSON configuration string for the player client from PlayerSettings. GetJson copies
 * settings into a private JsonObject, joins the logging WebSocket base URL with three path
 * settings, and turns an optional screen rectangle into a PlayerPos. It then serializes the result
 * with Json.NET, whose attributes drop unset values from the output.
 */
using Newtonsoft.Json;
using System;
using System.Drawing;

namespace DallaRo
{
  internal static class JSONGenerator
  {
    public static string GetJson(PlayerSettings settings)
    {
      // String concatenation never yields null, so eventLogUrl, displayLogUrl and
      // commandInterfaceUrl are always written, as an empty string when both parts are null; the
      // other nullable members are left out of the output when null.
      var json = new JsonObject
      {
        clientId = settings.ClientId,
        eventLogUrl = settings.LoggingWebSocketBaseUrl + settings.EventLoggerWebSocketUrlPath,
        displayLogUrl = settings.LoggingWebSocketBaseUrl + settings.ProofOfPlayWebSocketUrlPath,
        commandInterfaceUrl = settings.LoggingWebSocketBaseUrl + settings.CommandInterfaceWebSocketUrlPath,
        serviceUrl = settings.WebServiceBaseUrl,
        logPostServiceUrl = settings.LogPostingWebServiceBaseUrl,
        playerPos = settings.ScreenLayout == null ? null : new PlayerPos(settings.ScreenLayout.Value),
        version = settings.Version,
        computerName = settings.UniqueComputerId
      };

      return JsonConvert.SerializeObject(json);
    }

    /// <summary>
    /// Holds the screen rectangle as top, left, width and height; the parameterless constructor
    /// leaves all four at zero.
    /// </summary>
    private class PlayerPos
    {
      public PlayerPos() { }
      public PlayerPos(Rectangle rect)
      {
        top = rect.Top;
        left = rect.Left;
        width = rect.Width;
        height = rect.Height;
      }
      public int top { get; set; }
      public int left { get; set; }
      public int width { get; set; }
      public int height { get; set; }
    }

    private class JsonObject
    {
      [JsonProperty("clientId", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
      public Guid? clientId { get; set; }
      /// <summary>
      /// GetJson does not set pollInterval or pollJitter, so they stay 0 and null and, under these
      /// handling settings, are left out of the JSON.
      /// </summary>
      [JsonProperty("pollInterval", DefaultValueHandling = DefaultValueHandling.Ignore)]
      public double pollInterval { get; set; }
      [JsonProperty("pollJitter", NullValueHandling = NullValueHandling.Ignore)]
      public bool? pollJitter { get; set; }
      [JsonProperty("eventLogUrl", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
      public string eventLogUrl { get; set; }
      [JsonProperty("displayLogUrl", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
      public string displayLogUrl { get; set; }
      [JsonProperty("serviceUrl", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
      public string serviceUrl { get; set; }
      [JsonProperty("commandInterfaceUrl", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
      public string commandInterfaceUrl { get; set; }
      [JsonProperty("logPostServiceUrl", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
      public string logPostServiceUrl { get; set; }
      [JsonProperty("playerPos", NullValueHandling = NullValueHandling.Ignore)]
      public PlayerPos playerPos { get; set; }
      [JsonProperty("version", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
      public string version { get; set; }
      /// <summary>
      /// The JSON key is all lowercase, "computername", unlike the camel-cased property.
      /// </summary>
      [JsonProperty("computername", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
      public string computerName { get; set; }
    }

  }
}
