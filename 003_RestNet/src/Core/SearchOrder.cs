/*
 * Two constants, Asc at 0 and Desc at 1, so Asc is the enum's default value.
 */
namespace RestNet.Core;

public enum SearchOrder
{
	Asc,
	Desc,
}
