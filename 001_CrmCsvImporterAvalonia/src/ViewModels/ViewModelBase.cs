using CommunityToolkit.Mvvm.ComponentModel;

namespace CrmCsvImporterAvalonia.ViewModels;

/// <summary>
/// Shared base for screen models, adding nothing beyond ObservableObject's change notification.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
    
}
