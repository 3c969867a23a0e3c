/*
 * Plans relations constants numbered from 0, ending with Plan_Rows at 11.
 */
namespace RestNet.Core;

public enum PlansRelations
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
	Plan_Area,
	Plan_Type,
	Plan_Rows,
}
