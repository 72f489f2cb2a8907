namespace PluginBrowser.Models;

/// <summary>
/// One plug-in file or bundle found on disk. A product groups one or more installations.
/// </summary>
public sealed class PluginInstallation
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Vendor { get; set; } = "";
    public string Version { get; set; } = "";
    public string Architecture { get; set; } = "";
    public PluginFormat Format { get; set; } = PluginFormat.Unknown;
    public string FilePath { get; set; } = "";
    public DateTime DateDiscovered { get; set; } = DateTime.UtcNow;
    public DateTime LastSeen { get; set; } = DateTime.UtcNow;
    public bool IsMissing { get; set; }
}
