/*
 * Holds one proposed category with its reason and confidence label, and shows the category's full
 * slash-separated path as its display text.
 */
namespace PluginBrowser.ViewModels;

public class CategorySuggestionViewModel(CategoryNodeViewModel category, string reason, string confidence) : ViewModelBase
{
    public CategoryNodeViewModel Category { get; } = category;
    public string Reason { get; } = reason;
    public string Confidence { get; } = confidence;

    public string DisplayText => Category.DisplayPath;
}
