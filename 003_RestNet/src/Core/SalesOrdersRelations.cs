/*
 * Sales orders relations constants valued by position from 0; Invoice_Recurring_Info is 16 and
 * Relations, the last, is 23.
 */
namespace RestNet.Core;

public enum SalesOrdersRelations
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
	Quote,
	Vendor,
	Invoice_Recurring_Info,
	Invoices,
	Rows,
	Activities,
	Documents,
	Products,
	Payments,
	Relations,
}
