/*
 * Potentials relations constants valued by position from 0, so Contact is 11, Contacts is 16 and
 * Emails is 21.
 */
namespace RestNet.Core;

public enum PotentialsRelations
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
	Product,
	Quotes,
	Sales_Orders,
	Activities,
	Contacts,
	Documents,
	Products,
	Payments,
	Relations,
	Emails,
}
