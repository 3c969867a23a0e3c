/*
 * Study plans relations constants valued 0 to 11, with Courses last.
 */
namespace RestNet.Core;

public enum StudyPlansRelations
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
	Contact,
	Courses,
}
