/*
 * Triggers relations hold one constant, Creator, implicitly equal to 0 and so also the default.
 */
namespace RestNet.Core;

public enum TriggersRelations
{
    Creator,
}
