/*
 * Warehouse product stock changes relations: Warehouse 0, Product 1, Entity 2.
 */
namespace RestNet.Core;

public enum WarehouseProductStockChangesRelations
{
	Warehouse,
	Product,
	Entity,
}
