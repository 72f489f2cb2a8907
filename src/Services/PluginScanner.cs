/*
 * Finds plug-in installations on disk and reads what their bundles state about vendor, version and
 * architecture. Scan resolves each location to an existing full folder path, and ScanFolderTree
 * walks it with an explicit stack. There, a folder whose extension names a bundle format becomes
 * one installation and is not entered. Files count if SingleFileFormats matches them, or if they
 * are shared libraries in a folder path that IsVst2Folder accepts. All roots share one path-keyed
 * dictionary, so a path reached from overlapping locations is recorded once. ReadBundleDetails
 * then combines moduleinfo.json, Info.plist and Contents subfolder names, and a read failure there
 * yields blank fields rather than an exception.
 */
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using PluginBrowser.Models;

namespace PluginBrowser.Services;

/// <summary>
/// Finds plug-in installations in folders.
/// </summary>
public sealed class PluginScanner
{
    /// <summary>
    /// Extensions of folder bundles. A folder matched here is recorded and never descended into, so
    /// files inside a .vst3 bundle are not reported separately.
    /// </summary>
    private static readonly Dictionary<string, PluginFormat> BundleFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        [".vst3"] = PluginFormat.Vst3,
        [".component"] = PluginFormat.AudioUnit,
        [".clap"] = PluginFormat.Clap,
        [".lv2"] = PluginFormat.Lv2,
        [".aaxplugin"] = PluginFormat.Aax,
        [".vst"] = PluginFormat.Vst2
    };

    /// <summary>
    /// VST3 and CLAP count as plain files in any folder; shared libraries with the extensions below
    /// count only inside a VST2 folder.
    /// </summary>
    private static readonly Dictionary<string, PluginFormat> SingleFileFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        [".vst3"] = PluginFormat.Vst3,
        [".clap"] = PluginFormat.Clap
    };

    private static readonly HashSet<string> Vst2LibraryExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".dll",
        ".so",
        ".dylib"
    };

    // Folder names (lower case, leading dot, spaces, dashes and underscores removed) that mark a
    // VST2 folder, in which plain shared libraries are plug-ins.
    private static readonly HashSet<string> Vst2FolderNames = new(StringComparer.Ordinal)
    {
        "vst",
        "vst2",
        "vst32",
        "vst64",
        "lxvst",
        "vstplugins",
        "vst2plugins"
    };

    /// <summary>
    /// AttributesToSkip = 0 also lists hidden and system entries, which the default options skip;
    /// inaccessible entries are passed over instead of throwing.
    /// </summary>
    private static readonly EnumerationOptions DirectoryListingOptions = new()
    {
        AttributesToSkip = 0,
        IgnoreInaccessible = true,
        RecurseSubdirectories = false,
        ReturnSpecialDirectories = false
    };

    /// <summary>
    /// Trailing commas and comments are accepted; without this such files would throw JsonException
    /// and their details would come back blank.
    /// </summary>
    private static readonly JsonDocumentOptions ModuleInfoJsonOptions = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip
    };

    /// <summary>
    /// Path keys ignore case on Windows and macOS and are exact elsewhere, so on those two systems
    /// paths that differ only in case make one entry.
    /// </summary>
    private static readonly StringComparer PathComparer = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal;

    /// <summary>
    /// Walks each existing location and returns one installation per plug-in bundle or file,
    /// ordered by path. Blank, missing or unreadable locations are skipped.
    /// </summary>
    public IReadOnlyList<PluginInstallation> Scan(IEnumerable<string> locations)
    {
        // One timestamp for the whole scan, so every installation found gets the same
        // DateDiscovered and LastSeen.
        var scanTime = DateTime.UtcNow;
        var foundByPath = new Dictionary<string, PluginInstallation>(PathComparer);

        foreach (var location in locations)
        {
            var rootFolder = TryGetExistingFolder(location);
            if (rootFolder is null)
            {
                continue;
            }

            ScanFolderTree(rootFolder, scanTime, foundByPath);
        }

        // Sorting by path without case, then by exact path as a tie-break, gives a fixed order
        // even for keys that differ only in case, e.g. "A.vst3" and "a.vst3" on Linux.
        return foundByPath.Values
            .OrderBy(installation => installation.FilePath, StringComparer.OrdinalIgnoreCase)
            .ThenBy(installation => installation.FilePath, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// The usual system plug-in folders of the profile's operating system (plus the per-user
    /// folders on Linux).
    /// </summary>
    public static IReadOnlyList<string> GetDefaultScanLocations(ScanProfile profile)
    {
        // CurrentOS is resolved first; any profile other than Windows and MacOS gets the Linux
        // list.
        var effectiveProfile = profile == ScanProfile.CurrentOS ? GetCurrentOSProfile() : profile;
        return effectiveProfile switch
        {
            ScanProfile.Windows => GetWindowsDefaultLocations(),
            ScanProfile.MacOS => GetMacOSDefaultLocations(),
            _ => GetLinuxDefaultLocations()
        };
    }

    private static ScanProfile GetCurrentOSProfile()
    {
        if (OperatingSystem.IsWindows())
        {
            return ScanProfile.Windows;
        }

        return OperatingSystem.IsMacOS() ? ScanProfile.MacOS : ScanProfile.Linux;
    }

    private static List<string> GetWindowsDefaultLocations()
    {
        return
        [
            @"C:\Program Files\Common Files\VST3",
            @"C:\Program Files\Common Files\CLAP",
            @"C:\Program Files\VSTPlugins",
            @"C:\Program Files\Steinberg\VSTPlugins",
            @"C:\Program Files\Common Files\VST2",
            @"C:\Program Files\Common Files\Avid\Audio\Plug-Ins"
        ];
    }

    private static List<string> GetMacOSDefaultLocations()
    {
        return
        [
            "/Library/Audio/Plug-Ins/VST3",
            "/Library/Audio/Plug-Ins/VST",
            "/Library/Audio/Plug-Ins/Components",
            "/Library/Audio/Plug-Ins/CLAP",
            "/Library/Application Support/Avid/Audio/Plug-Ins"
        ];
    }

    private static List<string> GetLinuxDefaultLocations()
    {
        var locations = new List<string>
        {
            "/usr/lib/vst3",
            "/usr/local/lib/vst3",
            "/usr/lib/vst",
            "/usr/local/lib/vst",
            "/usr/lib/clap",
            "/usr/local/lib/clap",
            "/usr/lib/lv2",
            "/usr/local/lib/lv2"
        };

        // GetFolderPath returns an empty string when the folder cannot be found, and the per-user
        // folders are then left out.
        var homeFolder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(homeFolder))
        {
            locations.Add(Path.Combine(homeFolder, ".vst3"));
            locations.Add(Path.Combine(homeFolder, ".vst"));
            locations.Add(Path.Combine(homeFolder, ".clap"));
            locations.Add(Path.Combine(homeFolder, ".lv2"));
        }

        return locations;
    }

    /// <summary>
    /// Returns the full path of the location when it names an existing folder; otherwise null.
    /// </summary>
    private static string? TryGetExistingFolder(string? location)
    {
        if (string.IsNullOrWhiteSpace(location))
        {
            return null;
        }

        // Trimming keeps stray spaces from making a saved location miss; GetFullPath then gives
        // absolute keys, so relative and absolute spellings of one root yield the same
        // installation paths.
        var trimmedLocation = location.Trim();
        try
        {
            return Directory.Exists(trimmedLocation) ? Path.GetFullPath(trimmedLocation) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Bad path characters or access problems are treated as no folder, and Scan skips the
            // location.
            return null;
        }
    }

    private static void ScanFolderTree(
        string rootFolder,
        DateTime scanTime,
        Dictionary<string, PluginInstallation> foundByPath)
    {
        // A location that is itself a bundle is one installation.
        if (TryGetBundleFormat(rootFolder, out var rootFormat))
        {
            // The root bundle is not walked, so nothing inside it is reported.
            AddInstallation(foundByPath, rootFolder, rootFormat, isBundle: true, scanTime);
            return;
        }

        // A stack instead of recursion keeps deep folder trees off the call stack; the walk is
        // depth-first.
        var pendingFolders = new Stack<string>();
        pendingFolders.Push(rootFolder);

        while (pendingFolders.Count > 0)
        {
            var folder = pendingFolders.Pop();

            List<string> subfolders;
            List<string> files;
            // Both listings are taken before anything is processed; a folder that fails to list is
            // skipped as a whole and the walk goes on with the remaining folders.
            try
            {
                subfolders = Directory.EnumerateDirectories(folder, "*", DirectoryListingOptions).ToList();
                files = Directory.EnumerateFiles(folder, "*", DirectoryListingOptions).ToList();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var subfolder in subfolders)
            {
                // A bundle subfolder is recorded and not pushed, so its contents are never walked.
                if (TryGetBundleFormat(subfolder, out var bundleFormat))
                {
                    AddInstallation(foundByPath, subfolder, bundleFormat, isBundle: true, scanTime);
                }
                else
                {
                    pendingFolders.Push(subfolder);
                }
            }

            // Decided once per folder from its whole path, so a library two levels below a "VST"
            // folder still counts as VST2.
            var isVst2Folder = IsVst2Folder(folder);
            foreach (var file in files)
            {
                if (TryGetSingleFileFormat(file, isVst2Folder, out var fileFormat))
                {
                    AddInstallation(foundByPath, file, fileFormat, isBundle: false, scanTime);
                }
            }
        }
    }

    private static bool TryGetBundleFormat(string folder, out PluginFormat format)
    {
        format = PluginFormat.Unknown;
        // A name needs text before the extension, so folders such as ~/.vst3 or ~/.lv2 are
        // walked rather than taken as bundles.
        return HasNameBeforeExtension(folder) && BundleFormats.TryGetValue(Path.GetExtension(folder), out format);
    }

    /// <summary>
    /// Example: "Synth.dll" in a folder whose path has a "VSTPlugins" segment gives Vst2 and
    /// elsewhere false; "Synth.vst3" gives Vst3 in any folder.
    /// </summary>
    private static bool TryGetSingleFileFormat(string file, bool isVst2Folder, out PluginFormat format)
    {
        format = PluginFormat.Unknown;
        if (!HasNameBeforeExtension(file))
        {
            return false;
        }

        var extension = Path.GetExtension(file);
        if (SingleFileFormats.TryGetValue(extension, out format))
        {
            return true;
        }

        if (isVst2Folder && Vst2LibraryExtensions.Contains(extension))
        {
            format = PluginFormat.Vst2;
            return true;
        }

        return false;
    }

    /// <summary>
    /// False for names such as ".vst3" whose only text is the extension, and for blank paths.
    /// </summary>
    private static bool HasNameBeforeExtension(string path)
    {
        return !string.IsNullOrWhiteSpace(Path.GetFileNameWithoutExtension(path));
    }

    /// <summary>
    /// True when any segment of the folder's path names a VST2 folder, such as "vst", "VST2",
    /// "VSTPlugins" or ".vst" (never "vst3").
    /// </summary>
    private static bool IsVst2Folder(string folder)
    {
        // Example: "/home/u/.vst" yields the segment ".vst", normalized to "vst", a match; "VST3"
        // normalizes to "vst3", which is not in the set.
        var segments = folder.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
        return segments.Any(segment => Vst2FolderNames.Contains(NormalizeFolderName(segment)));
    }

    private static string NormalizeFolderName(string segment)
    {
        // Only leading dots are stripped, while spaces, dashes and underscores are removed
        // throughout, so "VST Plugins", "vst-plugins" and "VST_Plugins" all become "vstplugins".
        var withoutSeparators = segment.TrimStart('.')
            .Replace(" ", "", StringComparison.Ordinal)
            .Replace("-", "", StringComparison.Ordinal)
            .Replace("_", "", StringComparison.Ordinal);
        return withoutSeparators.ToLowerInvariant();
    }

    private static void AddInstallation(
        Dictionary<string, PluginInstallation> foundByPath,
        string path,
        PluginFormat format,
        bool isBundle,
        DateTime scanTime)
    {
        // The first sighting of a path wins; later ones, such as from a root listed twice or
        // nested in another root, are dropped before the bundle is read again.
        if (foundByPath.ContainsKey(path))
        {
            return;
        }

        // Name starts as the file or bundle name without extension; vendor, version and
        // architecture stay blank unless a bundle supplies them.
        var installation = new PluginInstallation
        {
            Id = Guid.NewGuid(),
            Name = Path.GetFileNameWithoutExtension(path),
            Format = format,
            FilePath = path,
            DateDiscovered = scanTime,
            LastSeen = scanTime,
            IsMissing = false
        };

        // Single files have no Contents folder to read, so only bundles get details.
        if (isBundle)
        {
            ReadBundleDetails(path, installation);
        }

        foundByPath.Add(path, installation);
    }

    /// <summary>
    /// Fills vendor, version and architecture from what the bundle states: a VST3
    /// moduleinfo.json first, then a macOS-style Info.plist, then the Contents subfolders.
    /// </summary>
    private static void ReadBundleDetails(string bundlePath, PluginInstallation installation)
    {
        var contentsFolder = Path.Combine(bundlePath, "Contents");
        var moduleInfoPath = Path.Combine(contentsFolder, "Resources", "moduleinfo.json");
        var infoPlistPath = Path.Combine(contentsFolder, "Info.plist");

        // Both files are always read; moduleinfo.json wins field by field, so a plist version can
        // still fill in a blank JSON version.
        var (moduleVendor, moduleVersion) = ReadModuleInfo(moduleInfoPath);
        var (plistVendor, plistVersion) = ReadInfoPlist(infoPlistPath);

        installation.Vendor = FirstNonBlank(moduleVendor, plistVendor);
        installation.Version = FirstNonBlank(moduleVersion, plistVersion);
        // Architecture comes from folder names alone, independently of both files.
        installation.Architecture = ReadArchitectures(contentsFolder);
    }

    private static (string Vendor, string Version) ReadModuleInfo(string moduleInfoPath)
    {
        try
        {
            if (!File.Exists(moduleInfoPath))
            {
                return ("", "");
            }

            using var document = JsonDocument.Parse(File.ReadAllText(moduleInfoPath), ModuleInfoJsonOptions);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return ("", "");
            }

            // Vendor is taken from the "Factory Info" object and Version from the top level; a
            // non-object "Factory Info" gives no vendor.
            var vendor = root.TryGetProperty("Factory Info", out var factoryInfo) && factoryInfo.ValueKind == JsonValueKind.Object
                ? GetJsonString(factoryInfo, "Vendor")
                : "";
            var version = GetJsonString(root, "Version");

            // Older files state vendor and version only on the classes.
            if (root.TryGetProperty("Classes", out var classes) && classes.ValueKind == JsonValueKind.Array)
            {
                // FirstNonBlank keeps an earlier value, so the first class that states a vendor or
                // version supplies it and later classes cannot change it.
                foreach (var pluginClass in classes.EnumerateArray().Where(element => element.ValueKind == JsonValueKind.Object))
                {
                    vendor = FirstNonBlank(vendor, GetJsonString(pluginClass, "Vendor"));
                    version = FirstNonBlank(version, GetJsonString(pluginClass, "Version"));
                }
            }

            return (vendor, version);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return ("", "");
        }
    }

    /// <summary>
    /// A missing property or a non-string value such as a number gives an empty string.
    /// </summary>
    private static string GetJsonString(JsonElement element, string propertyName)
    {
        return element.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()?.Trim() ?? ""
            : "";
    }

    private static (string Vendor, string Version) ReadInfoPlist(string infoPlistPath)
    {
        try
        {
            if (!File.Exists(infoPlistPath))
            {
                return ("", "");
            }

            // Info.plist files declare an external DTD; it is ignored rather than fetched. Binary
            // plists fail to parse and are skipped.
            var readerSettings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null
            };
            using var reader = XmlReader.Create(infoPlistPath, readerSettings);
            var document = XDocument.Load(reader);
            // Only a dict directly under the root element is read; a plist whose top level is an
            // array gives blank results.
            var rootDictionary = document.Root?.Element("dict");
            if (rootDictionary is null)
            {
                return ("", "");
            }

            var entries = ReadPlistDictionary(rootDictionary);
            // CFBundleShortVersionString is preferred over CFBundleVersion.
            var version = FirstNonBlank(
                GetPlistString(entries, "CFBundleShortVersionString"),
                GetPlistString(entries, "CFBundleVersion"));
            var vendor = FirstNonBlank(
                GetPlistString(entries, "Vendor"),
                GetPlistString(entries, "Manufacturer"),
                GetAudioComponentVendor(entries),
                GetCopyrightHolder(GetPlistString(entries, "NSHumanReadableCopyright")),
                GetIdentifierVendor(GetPlistString(entries, "CFBundleIdentifier")));
            return (vendor, version);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or XmlException)
        {
            return ("", "");
        }
    }

    private static Dictionary<string, XElement> ReadPlistDictionary(XElement dictionary)
    {
        var entries = new Dictionary<string, XElement>(StringComparer.Ordinal);
        var children = dictionary.Elements().ToList();
        // Plist dicts alternate key and value elements. The bound stops one short of the end, so a
        // trailing key with no value is ignored. After a key, its value is skipped, and any other
        // element is stepped over singly. TryAdd keeps the first value of a duplicate key.
        for (var index = 0; index + 1 < children.Count; index++)
        {
            if (children[index].Name.LocalName == "key")
            {
                entries.TryAdd(children[index].Value.Trim(), children[index + 1]);
                index++;
            }
        }

        return entries;
    }

    private static string GetPlistString(Dictionary<string, XElement> entries, string key)
    {
        // Values of other types, such as integer or true, give an empty string.
        return entries.TryGetValue(key, out var value) && value.Name.LocalName == "string"
            ? value.Value.Trim()
            : "";
    }

    /// <summary>
    /// Audio Units name themselves "Vendor: Plug-in" in the first AudioComponents entry.
    /// </summary>
    private static string GetAudioComponentVendor(Dictionary<string, XElement> entries)
    {
        if (!entries.TryGetValue("AudioComponents", out var components) || components.Name.LocalName != "array")
        {
            return "";
        }

        // Only the first dict in the array is read.
        var firstComponent = components.Elements("dict").FirstOrDefault();
        if (firstComponent is null)
        {
            return "";
        }

        var componentName = GetPlistString(ReadPlistDictionary(firstComponent), "name");
        var separatorIndex = componentName.IndexOf(':');
        // A name without a colon gives no vendor, and separatorIndex > 0 also rejects a name
        // starting with one; e.g. "Foo: Bar" gives "Foo".
        return separatorIndex > 0 ? componentName[..separatorIndex].Trim() : "";
    }

    /// <summary>
    /// "Copyright © 2021 FabFilter. All rights reserved." gives "FabFilter".
    /// </summary>
    private static string GetCopyrightHolder(string copyright)
    {
        if (string.IsNullOrWhiteSpace(copyright))
        {
            return "";
        }

        var text = copyright;
        // Everything from "all rights reserved" on is cut before the marks are removed.
        var rightsIndex = text.IndexOf("all rights reserved", StringComparison.OrdinalIgnoreCase);
        if (rightsIndex >= 0)
        {
            text = text[..rightsIndex];
        }

        // Marks become spaces rather than nothing, so words that touched them stay apart.
        text = text.Replace("copyright", " ", StringComparison.OrdinalIgnoreCase)
            .Replace("(c)", " ", StringComparison.OrdinalIgnoreCase)
            .Replace("©", " ", StringComparison.Ordinal);

        // Leading years and year ranges ("2019-2024,") come before the holder's name.
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .SkipWhile(word => word.All(character => char.IsDigit(character) || character is '-' or '–' or ',' or '.'))
            .ToList();
        // Example: "(c) 2019-2024, Foo Ltd." splits into "2019-2024,", "Foo" and "Ltd."; the year
        // word is skipped, and the trailing dot is trimmed, giving "Foo Ltd". Only leading year
        // words are skipped.
        return string.Join(' ', words).Trim().TrimEnd('.', ',', ';', ':').Trim();
    }

    /// <summary>
    /// "com.fabfilter.ProQ3" gives "fabfilter".
    /// </summary>
    private static string GetIdentifierVendor(string bundleIdentifier)
    {
        // Fewer than three segments give no vendor; otherwise the second segment is returned as
        // written, e.g. "com.foo.synth" gives "foo".
        var segments = bundleIdentifier.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return segments.Length >= 3 ? segments[1] : "";
    }

    /// <summary>
    /// VST3-style architecture folders under Contents ("x86_64-linux", "arm64-win", ...), with
    /// "MacOS" shown as "macOS"; several are joined with ", ".
    /// </summary>
    private static string ReadArchitectures(string contentsFolder)
    {
        try
        {
            if (!Directory.Exists(contentsFolder))
            {
                return "";
            }

            // Each Contents subfolder name is mapped and blank results dropped, then duplicates
            // are removed without case and the rest sorted ordinally before joining.
            var architectures = Directory.EnumerateDirectories(contentsFolder, "*", DirectoryListingOptions)
                .Select(Path.GetFileName)
                .OfType<string>()
                .Select(ToArchitectureName)
                .Where(name => name.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Order(StringComparer.Ordinal)
                .ToList();
            return string.Join(", ", architectures);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return "";
        }
    }

    private static string ToArchitectureName(string folderName)
    {
        if (string.Equals(folderName, "MacOS", StringComparison.OrdinalIgnoreCase))
        {
            return "macOS";
        }

        // A name must end in "-win" or "-linux" and have text before its first dash:
        // "x86_64-linux" is kept as is, while "Resources" or "-win" give blank and are dropped.
        var isPlatformFolder = folderName.EndsWith("-win", StringComparison.OrdinalIgnoreCase)
            || folderName.EndsWith("-linux", StringComparison.OrdinalIgnoreCase);
        return isPlatformFolder && folderName.IndexOf('-') > 0 ? folderName : "";
    }

    private static string FirstNonBlank(params string[] values)
    {
        // Returns the first value with text, trimmed; if every value is blank the result is an
        // empty string.
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";
    }
}
