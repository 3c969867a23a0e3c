/*
 * Reflects over attribute-marked model types to build CrmObjectInfo metadata, converts member
 * values to the strings the API expects, and walks object graphs to fit string values to a
 * per-module column schema looked up through RestManager.TryGetModuleSchema. GetObjectInfo
 * recurses into relation types to build a tree of fields and relations. Both graph walkers follow
 * the same pattern: skip leaves and already visited objects, read and write public fields and
 * properties through the lookup tables below, and recurse into non-leaf member values and then
 * into enumerable items. One sets null strings to empty for non-nullable string columns; the other
 * cuts strings longer than the column size.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using Newtonsoft.Json.Linq;
using RestNet.Core;
using Module = RestNet.Core.Module;
using RestNet.DataObjects;
using static RestNet.DataObjects.Schema;
using RestNet.Managers;

namespace RestNet.Helper
{
    public static class Utility
    {
        /// <summary>
        /// Schema internal types that count as string columns when nulls are replaced with empty
        /// strings; truncation checks only 'string'.
        /// </summary>
        private static readonly List<string> _stringInternalTypes = new() { "string", "text" };

        /// <summary>
        /// Dispatch tables for reading and writing a member by its kind. Only fields and properties
        /// have entries, and the walkers use ContainsKey to skip methods, events, constructors and
        /// nested types.
        /// </summary>
        private static readonly Dictionary<MemberTypes, Func<MemberInfo, object, object>> _getValueByMemberType = new()
        {
            { MemberTypes.Property, (member, obj) => ((PropertyInfo)member).GetValue(obj)},
            { MemberTypes.Field, (member, obj) => ((FieldInfo)member).GetValue(obj)},
        };
        private static readonly Dictionary<MemberTypes, Action<MemberInfo, object, object>> _setValueByMemberType = new()
        {
            { MemberTypes.Property, (member, obj, value) => ((PropertyInfo)member).SetValue(obj, value) },
            { MemberTypes.Field, (member, obj, value) => ((FieldInfo)member).SetValue(obj, value) },
        };
        
        /// <summary>
        /// Builds metadata for a model type: its module, its scalar and string-list fields, and its
        /// relations. Each relation is expanded by calling this method on the related type, with
        /// the relation's Method as RelationMethod. The base CrmObject type yields null. Relation
        /// types must not refer back to each other in a cycle, since each is expanded by a fresh
        /// recursive call with no visited set.
        /// </summary>
        public static CrmObjectInfo GetObjectInfo(Type type, string relationMethod = "")
        {
            if (type == typeof (CrmObject))
            {
                return null;
            }

            var result = new CrmObjectInfo
            {
                ItemType = type, 
                RelationMethod = relationMethod
            };

            // Find attibutes
            // Add modulename to classinfo
            var crmModule = GetAttribute<CrmModule>(type.GetCustomAttributes(true));
            if (crmModule != null)
            {
                // Enum.Parse throws when the attribute's module string is not a Module member
                // name, and the match is case-sensitive here.
                result.Module = (Module) Enum.Parse(typeof (Module), crmModule.Module);
                result.ModuleTypeName = type.Name;
            }
            else
            {
                throw new Exception(type.Name + ": CrmModule attribute missing");
            }

            var fieldList = new List<CrmFieldInfo>();
            var relationList = new List<CrmObjectInfo>();
            
            // Find properties and fields from class
            foreach (var member in type.GetMembers())
            {
                Type memberType;
                // type.GetMembers() lists public static and instance members; anything other than
                // a field or property hits continue.
                switch (member.MemberType)
                {
                    case MemberTypes.Field:
                        memberType = ((FieldInfo)member).FieldType;
                        break;
                    case MemberTypes.Property:
                        memberType = ((PropertyInfo)member).PropertyType;
                        break;
                    default:
                        continue;
                }

                var attributes = member.GetCustomAttributes(true);

                // Find attributes from property/field

                // Check for relations
                // List attributes
                var relation = GetAttribute<CrmRelation>(attributes);
                if (relation != null)
                {
                    // A list relation (IList with one type argument, e.g. List<Contact>) is
                    // described by its element type and skips the field checks below. A non-list
                    // relation is added and then still falls through to the CrmFieldName check. An
                    // IList without exactly one type argument adds nothing.
                    if (memberType.GetInterfaces().Any(item => item == typeof(IList) || item == typeof(object)))
                    {
                        var listTypes = memberType.GetGenericArguments();
                        if (listTypes.Length == 1)
                        {
                            // NOTE: CrmRelation.Method is used as RelationMethod
                            relationList.Add(GetObjectInfo(listTypes[0], relation.Method));
                            continue;
                        }
                    }
                    else
                    {
                        relationList.Add(GetObjectInfo(memberType, relation.Method));
                    }
                }
                
                // Check for fields (requires name attribute)
                var crmField = GetAttribute<CrmFieldName>(attributes);
                if (crmField != null)
                {
                    var crmFieldName = crmField.Name;

                    // Check if nullable
                    if (memberType.Name == "Nullable`1")
                    {
                        memberType = memberType.GetGenericArguments()[0];
                    }

                    // The CrmDateTimeConvertUTC time zone is stored for any scalar type below, not
                    // only DateTime. Types are matched by their short name.
                    var convertToUtc = GetAttribute<CrmDateTimeConvertUTC>(attributes);

                    // Check if field is a value object
                    switch (memberType.Name)
                    {
                        case "Boolean":
                        case "Decimal":
                        case "Single":
                        case "Double":
                        case "String":
                        case "Int16":
                        case "Int32":
                        case "Int64":
                        case "DateTime":
                            var fieldInfo = new CrmFieldInfo
                            {
                                Name = member.Name,
                                CrmName = crmFieldName,
                                MemberType = member.MemberType,
                                SplitConvert = null
                            };

                            if (convertToUtc != null)
                            {
                                fieldInfo.DateTimeConvertUTC = convertToUtc.TimeZoneId;
                            }

                            fieldList.Add(fieldInfo);
                            break;
                        default:
                            // Check if list (can be used for search)
                            if (memberType.GetInterfaces().Any(item => item == typeof(IList)))
                            {
                                // Only lists whose single type argument is string are accepted as
                                // fields, carrying the CrmSplitConvert separator (null without the
                                // attribute). Any other list or type throws, so every CrmFieldName
                                // member must fit one of these cases.
                                var listTypes = memberType.GetGenericArguments();
                                if (listTypes.Length == 1 && listTypes[0] == typeof (string))
                                {
                                    var splitConvert = GetAttribute<CrmSplitConvert>(attributes);
                                    var crmFieldInfo = new CrmFieldInfo
                                    {
                                        Name = member.Name,
                                        CrmName = crmFieldName,
                                        MemberType = member.MemberType,
                                        SplitConvert = splitConvert?.Convert
                                    };
                                    fieldList.Add(crmFieldInfo);
                                }
                                else
                                {
                                    throw new Exception("List<> requires CrmRelation attribute: " + member.Name);
                                }
                            }
                            else
                            {
                                throw new Exception("Invalid type: " + member.Name);
                            }
                            break;
                    }
                }
            }

            result.Fields = fieldList.ToArray();
            result.Relations = relationList.ToArray();
            return result;
        }

        /// <summary>
        /// Formats a value by its declared type. Null gives null and booleans give '1' or '0'.
        /// Floating and decimal numbers use invariant culture, so 1.5 stays '1.5' even under a
        /// culture that writes a comma. DateTime is written as 'yyyy-MM-dd HH:mm:ss' with no time
        /// zone part.
        /// </summary>
        public static string ConvertToString(object value, Type type, CrmFieldInfo fieldInfo)
        {
            if (value == null)
            {
                return null;
            }

            // Check if nullable
            if (type.Name == "Nullable`1")
            {
                type = type.GetGenericArguments()[0];
            }

            switch (type.Name)
            {
                case "Boolean":
                    return (bool)value ? "1" : "0";
                case "Single":
                    return ((Single)(value)).ToString(CultureInfo.InvariantCulture);
                case "Double":
                    return ((Double)(value)).ToString(CultureInfo.InvariantCulture);
                case "Decimal":
                    return ((Decimal)(value)).ToString(CultureInfo.InvariantCulture);
                case "Int16":
                    return value.ToString();
                case "Int32":
                    return value.ToString();
                case "Int64":
                    return value.ToString(); // No conversion needed for int
                case "String":
                    return (string)value;
                case "DateTime":
                    return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                case "List`1":
                case "JArray":
                    // Both list cases are matched by name first and then by exact type, so
                    // List<int> or another List`1 throws NotImplementedException. List<string>
                    // uses the field's SplitConvert separator, e.g. ';' turns [a,b] into 'a;b',
                    // while a JArray always joins with ','.
                    if (type == typeof(List<string>))
                    {
                        var strValue = (List<string>)value;
                        return string.Join(fieldInfo.SplitConvert, strValue);
                    }
                    else if (type == typeof(JArray))
                    {
                        var strValue = ((JArray)value).ToObject<List<string>>();
                        return string.Join(",", strValue);
                    }
                    else
                    {
                        throw new NotImplementedException("Current list type is not supported");
                    }
                default:
                    throw new NotImplementedException("Missing type: " + type.Name);
            }
        }

        /// <summary>
        /// Returns the first attribute that is a T, or null when there is none.
        /// </summary>
        private static T GetAttribute<T>(object[] attributes) where T : class
        {
            return attributes.FirstOrDefault(attribute => attribute is T) as T;
        }

        /// <summary>
        /// True only for '1' or any casing of 'true'; null, '0', 'yes' and empty all give false.
        /// </summary>
        public static bool StringToBool(this string input)
        {
            return input != null && (input == "1" || input.ToLower() == "true");
        }
        
        // Replace all the null text in empty strings if allowed by schema
        public static void ReplaceNullStringsWithEmptyStringsSchemaCheckRecursive(string baseUrl, object obj, HashSet<object> alreadyHandledObjects = null)
        {
            // Walks obj and everything reachable through public instance fields, non-indexed
            // properties and enumerable items. A null member is set to string.Empty only when all
            // of these hold: the owning type has CrmModule, the member has CrmFieldName, the
            // module schema lists that column, its internal type is 'string' or 'text', and
            // Nullable is explicitly false. An unknown Nullable leaves the null in place.
            if (obj == null)
                return;

            if (alreadyHandledObjects == null)
                alreadyHandledObjects = new HashSet<object>();

            // Leaves (null, value types, strings) end the walk. HashSet.Add returning false stops
            // at objects already seen, which keeps cyclic graphs from recursing forever; objects
            // that are equal by Equals count as the same object.
            if (IsFinalType(obj) || !alreadyHandledObjects.Add(obj))
                return;

            var type = obj.GetType();
            var crmModule = GetAttribute<CrmModule>(type.GetCustomAttributes(true));
            // Types without CrmModule get no replacements themselves, but their members and items
            // are still walked.
            string moduleName = crmModule?.Module.ToLower();

            foreach (var field in type.GetMembers(BindingFlags.Public | BindingFlags.Instance))
            {
                // Indexed properties are skipped, since reading them needs index arguments.
                if (_getValueByMemberType.ContainsKey(field.MemberType) && !(field is PropertyInfo property && property.GetIndexParameters().Length > 0))
                {
                    var value = _getValueByMemberType[field.MemberType](field, obj);

                    if (IsFinalType(value))
                    {
                        if (moduleName != null && value == null)
                        {
                            var crmFieldName = GetAttribute<CrmFieldName>(field.GetCustomAttributes(true));
                            string fieldName = crmFieldName?.Name;
                            if (fieldName != null &&
                                RestManager.TryGetModuleSchema(baseUrl, moduleName, out var columns) &&
                                columns.TryGetValue(fieldName, out DatabaseColumnAttributes columnAttributes) &&
                                columnAttributes != null &&
                                _stringInternalTypes.Contains(columnAttributes.InternalType))
                            {
                                if (columnAttributes.Nullable.HasValue)
                                {
                                    if (!columnAttributes.Nullable.Value)
                                        _setValueByMemberType[field.MemberType](field, obj, string.Empty);
                                }
                            }
                        }
                    }
                    else
                        ReplaceNullStringsWithEmptyStringsSchemaCheckRecursive(baseUrl, value, alreadyHandledObjects);
                }
            }

            // Collection items are walked after the collection's own members. Members such as
            // Count are value-type leaves, and the collection type has no module, so nothing is
            // changed on them.
            if (obj is IEnumerable enumerable)
            {
                foreach (var child in enumerable)
                    ReplaceNullStringsWithEmptyStringsSchemaCheckRecursive(baseUrl, child, alreadyHandledObjects);
            }
        }

        // Truncate long strings to avoid database errors that might be counterproductive to save
        public static void TruncateStringsThatAreTooLongSchemaCheckRecursive(string baseUrl, object obj, HashSet<object> alreadyHandledObjects = null)
        {
            // Runs the same walk as the method above, but for non-null strings. When the column's
            // internal type is exactly 'string' (not 'text') and its Size is below the length, the
            // value is cut to its first Size characters. Example: Size 10 and a 14-character value
            // keep characters 0 to 9.
            if (obj == null)
                return;

            if (alreadyHandledObjects == null)
                alreadyHandledObjects = new HashSet<object>();

            if (IsFinalType(obj) || !alreadyHandledObjects.Add(obj))
                return;

            var type = obj.GetType();
            var crmModule = GetAttribute<CrmModule>(type.GetCustomAttributes(true));
            string moduleName = crmModule?.Module.ToLower();

            foreach (var field in type.GetMembers(BindingFlags.Public | BindingFlags.Instance))
            {
                if (_getValueByMemberType.ContainsKey(field.MemberType) && !(field is PropertyInfo property && property.GetIndexParameters().Length > 0))
                {
                    var value = _getValueByMemberType[field.MemberType](field, obj);

                    if (IsFinalType(value))
                    {
                        if (moduleName != null && value != null)
                        {
                            var crmFieldName = GetAttribute<CrmFieldName>(field.GetCustomAttributes(true));
                            string fieldName = crmFieldName?.Name;
                            // Non-string leaves such as numbers and dates make valueStr null, so
                            // they are left alone.
                            string valueStr = value as string;
                            if (fieldName != null && valueStr != null &&
                                RestManager.TryGetModuleSchema(baseUrl, moduleName, out var columns) &&
                                columns.TryGetValue(fieldName, out DatabaseColumnAttributes columnAttributes) &&
                                columnAttributes != null &&
                                columnAttributes.InternalType == "string" &&
                                columnAttributes.Size != null &&
                                columnAttributes.Size < valueStr.Length)
                            {
                                _setValueByMemberType[field.MemberType](field, obj, valueStr[0..(columnAttributes.Size ?? throw new Exception("Size was null"))]);
                            }
                        }
                    }
                    else
                        TruncateStringsThatAreTooLongSchemaCheckRecursive(baseUrl, value, alreadyHandledObjects);
                }
            }

            if (obj is IEnumerable enumerable)
            {
                foreach (var child in enumerable)
                    TruncateStringsThatAreTooLongSchemaCheckRecursive(baseUrl, child, alreadyHandledObjects);
            }
        }

        /// <summary>
        /// Leaves of the walk are null, any value type (structs included, so their members are
        /// never visited) and strings.
        /// </summary>
        private static bool IsFinalType(object obj) => obj == null || obj.GetType().IsValueType || obj is string;
    }
}
