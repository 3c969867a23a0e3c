using System.ComponentModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CrmCsvImporterAvalonia.ViewModels;

/// <summary>
/// Shared base for screen models: ObservableObject's change notification, raised on the UI thread
/// when a property is set from another thread (the import runs on the thread pool).
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        if (Dispatcher.UIThread.CheckAccess())
            base.OnPropertyChanged(e);
        else
            Dispatcher.UIThread.Post(() => base.OnPropertyChanged(e));
    }
}
