/*
 * Target groups relations constants from 0; Accounts is 9 and Contacts 10.
 */
namespace RestNet.Core;

public enum TargetGroupsRelations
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
	Accounts,
	Contacts,
}
