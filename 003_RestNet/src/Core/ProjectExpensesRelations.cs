/*
 * Project expenses relations: six constants implicitly valued 0 through 5.
 */
namespace RestNet.Core;

public enum ProjectExpensesRelations
{
	User,
	Creator,
	Project,
	Row,
	Account,
	Product,
}
