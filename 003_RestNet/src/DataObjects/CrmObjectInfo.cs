/*
 * Describes a mapped type with its module, fields and related types. It produces the distinct CRM
 * field names and a map from type name to module name.
 */
using RestNet.Core;
using System.Collections.Generic;

namespace RestNet.DataObjects;

public class CrmObjectInfo
{
    public Type ItemType;
    public string RelationMethod;
    public Module Module;
    public string ModuleTypeName;
    public string ModuleLower => Module.ToString().ToLower();
    public CrmFieldInfo[] Fields;
    public CrmObjectInfo[] Relations;

    public string[] GetCrmFields()
    {
        var crmNames = new List<string>();
        foreach (var field in Fields)
            crmNames.Add(field.CrmName);
        // Distinct drops repeats when several members map to the same CRM name.
        return crmNames.Distinct().ToArray();
    }

    /// <summary>
    /// Covers this type, its relations and their relations, two levels deep; Dictionary.Add throws
    /// if two entries share a lower-cased type name.
    /// </summary>
    public Dictionary<string, string> GetModuleNames()
    {
        var modules = new Dictionary<string, string> { { ModuleTypeName.ToLower(), ModuleLower } };

        foreach (var relation in Relations)
        {
            modules.Add(relation.ModuleTypeName.ToLower(), relation.ModuleLower);

            foreach (var sub in relation.Relations)
            {
                modules.Add(sub.ModuleTypeName.ToLower(), sub.ModuleLower);
            }
        }

        return modules;
    }
}
