/*
 * Surveys relations constants numbered from 0, with Answers last at 9.
 */
namespace RestNet.Core;

public enum SurveysRelations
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
	Answers,
}
