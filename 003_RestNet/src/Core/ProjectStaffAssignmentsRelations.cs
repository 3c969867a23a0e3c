/*
 * Project staff assignments relations: Project, Row and User take values 0, 1 and 2.
 */
namespace RestNet.Core;

public enum ProjectStaffAssignmentsRelations
{
	Project,
	Row,
	User,
}
