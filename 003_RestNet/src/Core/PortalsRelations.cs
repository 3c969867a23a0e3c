/*
 * Portals relations contain a single constant, Users, implicitly equal to 0.
 */
namespace RestNet.Core;

public enum PortalsRelations
{
    Users,
}
