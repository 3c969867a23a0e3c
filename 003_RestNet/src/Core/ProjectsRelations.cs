/*
 * Projects relations constants numbered by position from 0; the 30 members end with Relations at
 * 29, so a member inserted mid-list renumbers everything after it.
 */
namespace RestNet.Core;

public enum ProjectsRelations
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
	End_Account,
	Contact,
	Contract,
	Product,
	Activities,
	Emails,
	Invitation_Events,
	Invoices,
	Quotes,
	Sales_Orders,
	Purchase_Orders,
	Rows,
	Expenses,
	Staffs,
	Assignments,
	Documents,
	Products,
	Accounts,
	Payments,
	Relations,
}
