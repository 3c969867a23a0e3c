/*
 * Plan rows relations constants; with implicit numbering, the final member Plan equals 9.
 */
namespace RestNet.Core;

public enum PlanRowsRelations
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
	Plan,
}
