/*
 * Holds one library product as an observable object. User-edited fields are generated observable
 * properties, and the summary properties are computed on each read from Name, Vendor and the
 * Installations list. Changing Name also notifies DisplayName and NormalizedName, and changing
 * Vendor also notifies VendorSummary. The format, version and availability summaries raise no
 * notification of their own, so a view sees them change only when it reads them again.
 * NormalizeName is static and gives the key used to compare product names regardless of case,
 * spaces and punctuation.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PluginBrowser.Models;

/// <summary>
/// A product in the library: the user's details plus the installations that were grouped under it.
/// Hosted content (an expansion or library inside a host plug-in) has a host and may have no
/// installations.
/// </summary>
public partial class PluginProduct : ObservableObject
{
    /// <summary>
    /// Set to a fresh value on construction, but the setter is public, so a loader can overwrite it
    /// with a stored id.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// The generator makes a public Name property from this field; the attributes make a change
    /// also notify DisplayName and NormalizedName, which both read Name.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayName), nameof(NormalizedName))]
    private string _name = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VendorSummary))]
    private string _vendor = "";

    [ObservableProperty]
    private string _alias = "";

    [ObservableProperty]
    private string _description = "";

    [ObservableProperty]
    private string _useCase = "";

    [ObservableProperty]
    private string _productUrl = "";

    [ObservableProperty]
    private string _imagePath = "";

    [ObservableProperty]
    private bool _isFavorite;

    [ObservableProperty]
    private bool _isHidden;

    [ObservableProperty]
    private string _categorySummary = "";

    [ObservableProperty]
    private string _categoryContextSummary = "";

    /// <summary>
    /// HostProductId alone decides IsHostedContent; HostProductName is read by AvailabilitySummary,
    /// which falls back to "plugin" when it is null.
    /// </summary>
    public Guid? HostProductId { get; set; }
    public string? HostProductName { get; set; }
    /// <summary>
    /// A plain list, not an observable collection: adding or removing an installation raises no
    /// notification for the summaries derived from it.
    /// </summary>
    public List<PluginInstallation> Installations { get; set; } = [];

    public bool IsHostedContent => HostProductId is not null;

    public string NormalizedName => NormalizeName(Name);

    /// <summary>
    /// A blank Name falls back to the first installation name that is not blank, untrimmed, then to
    /// a fixed text; e.g. Name "  " with installation names "" and "Synth" gives "Synth".
    /// </summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(Name)
        ? Name.Trim()
        : Installations.Select(installation => installation.Name).FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? "Unnamed plugin";

    public string VendorSummary
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Vendor))
            {
                return Vendor.Trim();
            }

            // Installation vendors are trimmed and compared without case, keeping the first
            // spelling; e.g. "Foo ", "foo" and "Bar" give "Foo, Bar".
            var vendors = Installations
                .Select(installation => installation.Vendor?.Trim())
                .Where(vendor => !string.IsNullOrWhiteSpace(vendor))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            return vendors.Count == 0 ? "Unknown vendor" : string.Join(", ", vendors);
        }
    }

    public string FormatSummary
    {
        get
        {
            // Order sorts by enum value, so formats follow PluginFormat's declared order; an AU
            // and a VST3 installation give "VST3, AU".
            var formats = Installations
                .Select(installation => installation.Format)
                .Distinct()
                .Order()
                .Select(FormatName)
                .ToList();
            if (formats.Count > 0)
            {
                return string.Join(", ", formats);
            }

            // Reached only with no installations: hosted content reads "Hosted content", anything
            // else "-".
            return IsHostedContent ? "Hosted content" : "-";
        }
    }

    public string VersionSummary
    {
        get
        {
            var versions = Installations
                .Select(installation => installation.Version?.Trim())
                .Where(version => !string.IsNullOrWhiteSpace(version))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            return versions.Count == 0 ? "Unknown" : string.Join(", ", versions);
        }
    }

    public string AvailabilitySummary
    {
        get
        {
            if (Installations.Count == 0)
            {
                return IsHostedContent ? $"Hosted by {HostProductName ?? "plugin"}" : "No installations";
            }

            // Example: three installations with one missing give "1 of 3 installation(s) missing";
            // with all three missing the result is "Missing".
            var missingCount = Installations.Count(installation => installation.IsMissing);
            if (missingCount == 0)
            {
                return $"Installed ({Installations.Count} installation(s))";
            }

            return missingCount == Installations.Count
                ? "Missing"
                : $"{missingCount} of {Installations.Count} installation(s) missing";
        }
    }

    /// <summary>
    /// Unknown and any value outside the named members both give "Unknown".
    /// </summary>
    public static string FormatName(PluginFormat format) => format switch
    {
        PluginFormat.Vst3 => "VST3",
        PluginFormat.Vst2 => "VST2",
        PluginFormat.Clap => "CLAP",
        PluginFormat.AudioUnit => "AU",
        PluginFormat.Lv2 => "LV2",
        PluginFormat.Aax => "AAX",
        _ => "Unknown"
    };

    /// <summary>
    /// Lower-case letters and digits only, so "Pro-Q 3" and "pro q3" share one product.
    /// </summary>
    public static string NormalizeName(string? name) =>
        new((name ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
}
