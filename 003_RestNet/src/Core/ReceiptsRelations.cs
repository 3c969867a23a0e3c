/*
 * Receipts relations constants numbered from 0 in declaration order, with Mass_Event last at 15.
 */
namespace RestNet.Core;

public enum ReceiptsRelations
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
	Lead,
	Invoice,
	End_Customer,
	Rows,
	Mass_Event,
}
