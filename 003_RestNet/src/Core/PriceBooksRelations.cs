/*
 * Price books relations constants numbered from 0, with Products last at 11.
 */
namespace RestNet.Core;

public enum PriceBooksRelations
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
	Accounts,
	Contacts,
	Products,
}
