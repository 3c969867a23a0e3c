/*
 * Sales channels relations constants numbered from 0, so a shared name carries different values
 * across enums: Client_Responsability_Unit is 0 here but 3 in SalesOrdersRelations, and Vendors is
 * 25.
 */
namespace RestNet.Core;

public enum SalesChannelsRelations
{
	Client_Responsability_Unit,
	Sales_Groups,
	Users,
	Accounts,
	Activities,
	Campaigns,
	Contacts,
	Contracts,
	Documents,
	Emails,
	Faqs,
	Invitation_Events,
	Invoices,
	Leads,
	Potentials,
	Price_Books,
	Products,
	Projects,
	Purchase_Orders,
	Quotes,
	Sales_Orders,
	Spaces,
	Study_Plans,
	Target_Groups,
	Tickets,
	Vendors,
}
