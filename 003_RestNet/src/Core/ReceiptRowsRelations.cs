/*
 * Receipt rows relations: Receipt is 0 and Product is 1, by position.
 */
namespace RestNet.Core;

public enum ReceiptRowsRelations
{
	Receipt,
	Product,
}
