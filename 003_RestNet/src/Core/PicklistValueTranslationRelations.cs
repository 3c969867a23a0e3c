/*
 * Single-member enum for picklist value translation relations; Picklist has value 0.
 */
namespace RestNet.Core;

public enum PicklistValueTranslationRelations
{
	Picklist,
}
