/*
 * Plan types relations: nine constants, implicitly valued 0 through 8.
 */
namespace RestNet.Core;

public enum PlanTypesRelations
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
}
