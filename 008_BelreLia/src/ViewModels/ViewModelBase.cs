/*
 * Abstract base giving view models ObservableObject change notification.
 */
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelreLia.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
    protected ViewModelBase()
    {
    }
}
