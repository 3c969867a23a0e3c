/*
 * Project rows relations: Project 0, Product 1, Expenses 2, Staff_Assignments 3.
 */
namespace RestNet.Core;

public enum ProjectRowsRelations
{
	Project,
	Product,
	Expenses,
	Staff_Assignments,
}
