/*
 * Spaces relations constants numbered from 0 in declaration order, ending with Contract_Rows at
 * 14.
 */
namespace RestNet.Core;

public enum SpacesRelations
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
	Product,
	Organization,
	Activities,
	Tickets,
	Contract_Rows,
}
