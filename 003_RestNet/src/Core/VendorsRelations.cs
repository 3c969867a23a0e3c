/*
 * Vendors relations constants numbered from 0 by position, ending with Contacts at 14.
 */
namespace RestNet.Core;

public enum VendorsRelations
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
	Campaigns,
	Products,
	Purchase_Orders,
	Sales_Orders,
	Tickets,
	Contacts,
}
