/*
 * Products relations constants whose values come from position: Owner is 0, Vendor is 9 and
 * Organizations, the 35th member, is 34, so reordering changes every later value.
 */
namespace RestNet.Core;

public enum ProductsRelations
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
	Vendor,
	Campaigns,
	Faqs,
	Invitation_Events,
	Potentials,
	Projects,
	Invoice_Rows,
	Quote_Rows,
	Sales_Order_Rows,
	Purchase_Order_Rows,
	Courses,
	Spaces,
	Tickets,
	Contract_Rows,
	Expenses,
	Stocks,
	Accounts,
	Contacts,
	Documents,
	Leads,
	Price_Books,
	Products,
	Sales_Orders,
	Vendors,
	Product_Taxes,
	Organizations,
}
