/*
 * Tasks relations constants valued by position from 0; Campaign (9) and Campaigns (13) are
 * distinct members, and Expenses ends the list at 23.
 */
namespace RestNet.Core;

public enum TasksRelations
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
	Campaign,
	Project,
	Space,
	Accounts,
	Campaigns,
	Contacts,
	Invoices,
	Leads,
	Potentials,
	Purchase_Orders,
	Quotes,
	Sales_Orders,
	Tickets,
	Invitation_Events,
	Expenses,
}
