/*
 * Purchase order rows relations: Product 0, Owner 1, Purchase_Order 2, in declaration order.
 */
namespace RestNet.Core;

public enum PurchaseOrderRowsRelations
{
	Product,
	Owner,
	Purchase_Order,
}
