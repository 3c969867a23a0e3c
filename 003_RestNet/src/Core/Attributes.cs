namespace RestNet.Core;

[AttributeUsage(AttributeTargets.Class)]
public class CrmModule : Attribute
{
    public string Module;
    /// <summary>
    /// No constructor sets Type; it is given as a named argument.
    /// </summary>
    public string Type;

    public CrmModule(Module module) { Module = module.ToString(); }
    /// <summary>
    /// Accepts module names that the Module enum does not list.
    /// </summary>
    public CrmModule(string module) { Module = module; }
}

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class CrmFieldName : Attribute
{
    public string Name;
    public CrmFieldName(string name) { Name = name; }
}

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class CrmSplitConvert : Attribute
{
    public string Convert;
    /// <summary>
    /// The default separator divides one stored value into several parts.
    /// </summary>
    public CrmSplitConvert(string convert = " |##| ") { Convert = convert; }
}

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class CrmDateTimeConvertUTC : Attribute
{
    public string TimeZoneId;
    /// <summary>
    /// The default is a Windows time zone ID, so it must resolve on the host.
    /// </summary>
    public CrmDateTimeConvertUTC(string timeZoneId = "FLE Standard Time") { TimeZoneId = timeZoneId; }
}

/// <summary>
/// Marks a member that holds related records. Method, lower-cased, is the include path and the
/// relationships key; it is given as text or as a member of one of the *Relations enums.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class CrmRelation : Attribute
{
    public string Method;
    public CrmRelation(string method) { Method = method; }
    public CrmRelation(object relation) { Method = relation.ToString()!; }
}
