/*
 * Sales groups relations constants with implicit values: Sales_Channel is 0, Users 2 and Vendors
 * 25, since values follow position, not name.
 */
namespace RestNet.Core;

public enum SalesGroupsRelations
{
	Sales_Channel,
	Sales_Locations,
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
