/*
 * Portal users relations: Portal is 0 and Contact is 1 by declaration order.
 */
namespace RestNet.Core;

public enum PortalUsersRelations
{
	Portal,
	Contact,
}
