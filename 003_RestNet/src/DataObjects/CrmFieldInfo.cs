/*
 * Describes one mapped member: its name, CRM field name, member kind and conversion settings.
 */
using System.Reflection;

namespace RestNet.DataObjects;
#pragma warning disable CS8618

public class CrmFieldInfo
{
    public string Name;
    public string CrmName;
    public MemberTypes MemberType = MemberTypes.All;
    public string SplitConvert;
    public string DateTimeConvertUTC;
}
