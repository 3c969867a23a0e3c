/*
 * Relations relations constants implicitly numbered from 0; Entity_A, Entity_B and Entity_C are 9,
 * 10 and 11, and Campaign is 21.
 */
namespace RestNet.Core;

public enum RelationsRelations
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
	Entity_A,
	Entity_B,
	Entity_C,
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
}
