/*
 * Warehouse product stocks relations: Warehouse is 0 and Product is 1.
 */
namespace RestNet.Core;

public enum WarehouseProductStocksRelations
{
	Warehouse,
	Product,
}
