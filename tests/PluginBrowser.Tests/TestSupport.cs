using Avalonia;
using Avalonia.Headless;
using PluginBrowser;
using PluginBrowser.Tests;

[assembly: AvaloniaTestApplication(typeof(TestAppBuilder))]
// The data folder is chosen through a process-wide environment variable, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PluginBrowser.Tests;

public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// Points LocalApplicationData (XDG_DATA_HOME) at a new temporary folder for one test, as a user's
/// empty data folder.
/// </summary>
public sealed class TempDataFolder : IDisposable
{
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public TempDataFolder()
    {
        Path = Directory.CreateTempSubdirectory("pbtest").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path);
    }

    public string Path { get; }

    public string Combine(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        try
        {
            Directory.Delete(Path, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}

/// <summary>
/// Makes plug-in files and bundles in a folder and scans it the way the Scan menu does (Linux
/// profile with the folder as its custom location).
/// </summary>
public static class TestLibrary
{
    public static string MakePlugins(string folder, params string[] names)
    {
        foreach (var name in names)
        {
            var path = System.IO.Path.Combine(folder, name.TrimEnd('/'));
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            if (name.EndsWith('/'))
            {
                Directory.CreateDirectory(path);
            }
            else
            {
                File.WriteAllText(path, "");
            }
        }

        return folder;
    }

    public static async Task<ViewModels.MainWindowViewModel> ScanAsync(TempDataFolder data, params string[] names)
    {
        var viewModel = new ViewModels.MainWindowViewModel { SelectedScanProfile = Models.ScanProfile.Linux };
        viewModel.SaveScanSettingsForSelectedProfile("", MakePlugins(data.Combine("plugins"), names));
        await viewModel.ScanKnownLocationsCommand.ExecuteAsync(null);
        return viewModel;
    }

    public static Models.PluginProduct Product(this ViewModels.MainWindowViewModel viewModel, string name)
        => viewModel.Plugins.Single(product => product.Name == name);
}
