/*
 * Gives view models a shared abstract base, inheriting ObservableObject's property-change
 * notification from CommunityToolkit.Mvvm.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PluginBrowser.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
    protected ViewModelBase()
    {
    }
}
