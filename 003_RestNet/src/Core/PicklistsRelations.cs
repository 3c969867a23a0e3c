/*
 * Picklists relations hold only Values, which implicitly takes the value 0.
 */
namespace RestNet.Core;

public enum PicklistsRelations
{
    Values,
}
