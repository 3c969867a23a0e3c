/*
 * Sales locations relations constants numbered from 0 by position: Sales_Group is 0, Users 1 and
 * Vendors 24.
 */
namespace RestNet.Core;

public enum SalesLocationsRelations
{
	Sales_Group,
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
