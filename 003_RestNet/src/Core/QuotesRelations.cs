/*
 * Quotes relations constants valued by declaration order from 0: Account is 9, Rows 16 and Emails,
 * the last, 22.
 */
namespace RestNet.Core;

public enum QuotesRelations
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
	Campaign,
	Contact,
	Potential,
	Project,
	Invoices,
	Purchase_Orders,
	Rows,
	Sales_Orders,
	Activities,
	Documents,
	Payments,
	Relations,
	Emails,
}
