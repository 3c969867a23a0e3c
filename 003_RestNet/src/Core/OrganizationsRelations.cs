/*
 * Organizations relations constants; implicit values run from Owner at 0 to Product at 12.
 */
namespace RestNet.Core;

public enum OrganizationsRelations
{
	Owner,
	Creator,
	Updater,
	Client_Responsability_Unit,
	Sales_Channel,
	Sales_Group,
	Sales_Location,
	Files,
	Esign_Documents,
	Payments,
	Relations,
	Account,
	Product,
}
