/*
 * Tickets relations constants numbered from 0 in declaration order, so Handler is 15 and Documents
 * 17.
 */
namespace RestNet.Core;

public enum TicketsRelations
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
	Account,
	Contact,
	Product,
	Project,
	Space,
	Vendor,
	Handler,
	Activities,
	Documents,
}
