/*
 * Payments relations constants with implicit values from 0; inserting a member shifts the value of
 * every member after it, and Mass_Event is 20.
 */
namespace RestNet.Core;

public enum PaymentsRelations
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
	Invoice,
	Quote,
	Sales_Order,
	Potential,
	Project,
	Account,
	Contact,
	Lead,
	Organization,
	Campaign,
	To_Bank_Account,
	Mass_Event,
}
