/*
 * Purchase orders relations constants with implicit values from 0, ending at Documents, which is
 * 16.
 */
namespace RestNet.Core;

public enum PurchaseOrdersRelations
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
	Contact,
	Quote,
	Vendor,
	Account,
	Project,
	Rows,
	Activities,
	Documents,
}
