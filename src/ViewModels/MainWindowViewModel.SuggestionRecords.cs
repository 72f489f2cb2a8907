/*
 * Declares three private immutable records nested in the main window view model, holding keyword
 * rules, weighted field values and scored matches.
 */
namespace PluginBrowser.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private sealed record CategorySuggestionRule(string CategoryPath, string[] Keywords, string MatchDescription);
    private sealed record SuggestionField(string Name, string Value, int Weight);
    private sealed record SuggestionMatch(string Reason, string Confidence, int Score);
}
