using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Dravario.Base.Utils;
using Dravario.DAQ.PhotonPix.Hardware;

namespace PhotonPixControl.Configuration;

public class PhotonPixControlConfiguration
{
    private static readonly string[] SearchNames =
    [
        "PhotonPixControl_config.json",
        "PhotonPixControl.config.json",
        "PhotonPixControl.json",
        "config.json"
    ];

    /// <summary>
    /// Replace makes the list from the file supersede the initialized one rather than being added
    /// to it.
    /// </summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<PhotonPixDetectorConfig> Detectors = new();

    public bool TextFieldsScrollable;

    /// <summary>
    /// When true, the photocathode on/off flag saved with each detector is ignored on load.
    /// </summary>
    [JsonIgnore]
    public bool IgnorePhotocathodeSettingFromConfig;

    [JsonIgnore] public string remoteBind = "localhost";
    [JsonIgnore] public int remotePort = 50053;

    /// <summary>
    /// Per-detector HV upper limit in DAC codes, deliberately not a config entry. Derived in
    /// <see cref="InterpolateFromConfigJSON"/> as the lowest HighVoltage of any saved detector
    /// with that description.
    /// </summary>
    [JsonIgnore]
    public Dictionary<string, int> HighVoltageLimits = new();

    /// <summary>
    /// This overwrites settings from the file; with no file found or unparseable JSON, every
    /// current value is kept.
    /// </summary>
    public void InterpolateFromConfigJSON(string? path = null)
    {
        path ??= ConfigFileSearch.Find(SearchNames, null, 4);

        // No config file: leave the defaults (so the app can still run).
        if (path == null) return;

        var cfg = TryReadAll(path);
        if (cfg == null) return;

        Detectors = cfg.Detectors;
        TextFieldsScrollable = cfg.TextFieldsScrollable;
        // This field can be read only because the resolver below lifts JsonIgnore when loading.
        IgnorePhotocathodeSettingFromConfig = cfg.IgnorePhotocathodeSettingFromConfig;

        remoteBind = cfg.remoteBind;
        remotePort = cfg.remotePort;

        // The limits are computed here rather than copied from cfg. Detectors sharing a
        // description get one limit: saved HighVoltage values of 3000 and 2500 give 2500. No
        // detectors gives an empty map.
        HighVoltageLimits = cfg.Detectors
            .GroupBy(d => d.Description)
            .ToDictionary(g => g.Key, g => Math.Clamp((int)g.Min(d => d.HighVoltage),
                0, HighVoltageRamp.FullScale));
    }

    private static PhotonPixControlConfiguration? TryReadAll(string path)
    {
        var serializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new IncludeIgnoredContractResolver()
        };

        try
        {
            string json = File.ReadAllText(path);
            return JsonConvert.DeserializeObject<PhotonPixControlConfiguration>(json, serializerSettings);
        }
        catch (JsonException) // Explicitly, IOException bubbling up makes sense to me.
        {
            return null; // Fall back to defaults entirely.
        }
    }

    private sealed class IncludeIgnoredContractResolver : DefaultContractResolver
    {
        protected override JsonProperty CreateProperty(
            System.Reflection.MemberInfo member,
            MemberSerialization memberSerialization)
        {
            var prop = base.CreateProperty(member, memberSerialization);
            // This lifts JsonIgnore only for reading here; serializing with default settings still
            // skips those members.
            prop.Ignored = false; // Never ignore anything, this is a local config.
            return prop;
        }
    }
}
