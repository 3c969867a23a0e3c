/*
 * Warehouses relations hold only Stocks, which takes the value 0 implicitly.
 */
namespace RestNet.Core;

public enum WarehousesRelations
{
	Stocks,
}
