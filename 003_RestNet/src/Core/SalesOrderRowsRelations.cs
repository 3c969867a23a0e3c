/*
 * Sales order rows relations: Product 0, Owner 1, Sales_Order 2 by declaration order.
 */
namespace RestNet.Core;

public enum SalesOrderRowsRelations
{
	Product,
	Owner,
	Sales_Order,
}
