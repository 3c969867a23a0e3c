/*
 * Renames and converts JSON:API properties using attributes on the model's properties. A
 * CrmFieldName sets the JSON name, and a CrmRelation sets it to its lowercased Method. A
 * CrmSplitConvert attaches a ListConverter built from its Convert string.
 */
using System.Reflection;
using JsonApiSerializer.ContractResolvers;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using RestNet.Core;

namespace RestNet.Helper;

public class CustomResolver : JsonApiContractResolver
{
    protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
    {
        var lst = base.CreateProperties(type, memberSerialization);

        foreach (var prop in lst)
        {
            // Properties are looked up by their underlying name, and members with no public
            // property of that name give null and are skipped.
            var property = type.GetProperty(prop.UnderlyingName);
            var attributes = property?.GetCustomAttributes();

            if (attributes == null) continue;
            foreach (var a in attributes)
            {
                // Attribute types are compared exactly, so subclasses are ignored, and when
                // several set the name, the last one wins.
                if (a.GetType() == typeof(CrmFieldName))
                {
                    prop.PropertyName = ((CrmFieldName)a).Name;
                }
                else if (a.GetType() == typeof(CrmRelation))
                {
                    prop.PropertyName = ((CrmRelation)a).Method.ToLower();
                }
                else if (a.GetType() == typeof(CrmSplitConvert))
                {
                    prop.Converter = new ListConverter(((CrmSplitConvert)a).Convert);
                    prop.MemberConverter = new ListConverter(((CrmSplitConvert)a).Convert);
                }
            }
        }

        return lst;
    }
}
