/*
 * Keeps the plugin editor fields tied to the selected plugin. Pending edits to the outgoing plugin
 * are saved before the selection switches, then the new plugin's values are loaded. Editing any
 * field marks the details as dirty.
 */
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PluginBrowser.Models;
using PluginBrowser.Services;
using System.Diagnostics.CodeAnalysis;

namespace PluginBrowser.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    partial void OnSelectedPluginChanging(PluginProduct? oldValue, PluginProduct? newValue)
    {
        // This runs before the new value is stored, so edits are saved to the plugin they were
        // made on.
        SavePluginDetailsIfDirty(oldValue);
    }

    partial void OnSelectedPluginChanged(PluginProduct? value)
    {
        // A null selection leaves _lastWorkingPlugin on the previous plugin.
        if (value is not null)
        {
            _lastWorkingPlugin = value;
        }

        LoadPluginEditorFields(value);
        // No navigation snapshot is taken while the filtered list is refreshing or when the
        // inspector is not showing a product.
        if (value is not null && !_isRefreshingFilteredPlugins && _inspectorContext == InspectorContextKind.Product)
        {
            RecordCurrentNavigationSnapshot();
        }
    }

    partial void OnPluginNameChanged(string value) => MarkPluginDetailsDirty();

    partial void OnPluginVendorChanged(string value) => MarkPluginDetailsDirty();

    partial void OnPluginAliasChanged(string value) => MarkPluginDetailsDirty();

    partial void OnPluginDescriptionChanged(string value) => MarkPluginDetailsDirty();

    partial void OnPluginUseCaseChanged(string value) => MarkPluginDetailsDirty();

    partial void OnPluginProductUrlChanged(string value) => MarkPluginDetailsDirty();

    partial void OnPluginImagePathChanged(string value) => MarkPluginDetailsDirty();
}
