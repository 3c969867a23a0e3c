/*
 * Screen model for the two-factor window; it adds nothing to ViewModelBase.
 */
namespace CrmCsvImporterAvalonia.ViewModels;

public class TwoFactorAuthenticationWindowViewModel : ViewModelBase
{


}
