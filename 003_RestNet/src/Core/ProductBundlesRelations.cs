/*
 * Product bundles relations: Product is 0 and Parent is 1, by declaration order.
 */
namespace RestNet.Core;

public enum ProductBundlesRelations
{
	Product,
	Parent,
}
