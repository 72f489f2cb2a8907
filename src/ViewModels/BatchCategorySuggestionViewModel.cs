/*
 * Pairs a plugin product with a proposed category, a reason and a confidence label for batch
 * review; the name, vendor and path properties read through to the product and category.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PluginBrowser.Models;

namespace PluginBrowser.ViewModels;

public partial class BatchCategorySuggestionViewModel(
    PluginProduct product,
    CategoryNodeViewModel category,
    string reason,
    string confidence) : ViewModelBase
{
    public PluginProduct Product { get; } = product;
    public CategoryNodeViewModel Category { get; } = category;
    public string Reason { get; } = reason;
    public string Confidence { get; } = confidence;
    /// <summary>
    /// Starts true, so every suggestion is opted in until the user clears it; the toolkit generates
    /// the observable IsSelected property from this field.
    /// </summary>
    [ObservableProperty] private bool _isSelected = true;

    public string ProductName => Product.DisplayName;
    public string Vendor => Product.VendorSummary;
    public string CategoryPath => Category.DisplayPath;
}
