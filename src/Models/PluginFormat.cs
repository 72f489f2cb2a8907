namespace PluginBrowser.Models;

/// <summary>
/// The plug-in formats a scan recognises. Installations are listed in this order.
/// </summary>
public enum PluginFormat
{
    Vst3,
    Vst2,
    Clap,
    AudioUnit,
    Lv2,
    Aax,
    Unknown
}
