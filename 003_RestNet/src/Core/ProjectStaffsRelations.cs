/*
 * Project staffs relations with two constants: Project is 0, User is 1.
 */
namespace RestNet.Core;

public enum ProjectStaffsRelations
{
	Project,
	User,
}
