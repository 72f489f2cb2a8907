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
        Path = Directory.CreateTempSubdirectory("pluginbrowser-test-").FullName;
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
