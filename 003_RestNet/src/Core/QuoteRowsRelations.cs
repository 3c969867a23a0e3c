/*
 * Quote rows relations: Product 0, Owner 1 and Quote 2 by position.
 */
namespace RestNet.Core;

public enum QuoteRowsRelations
{
	Product,
	Owner,
	Quote,
}
