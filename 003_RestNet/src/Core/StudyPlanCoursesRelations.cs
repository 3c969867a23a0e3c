/*
 * Study plan courses relations: Plan is 0 and Product is 1.
 */
namespace RestNet.Core;

public enum StudyPlanCoursesRelations
{
	Plan,
	Product,
}
