/*
 * Turns dynamic Json.NET input into a CrmObject. Each attribute becomes a string entry in Fields,
 * and each relationship's data is recorded in Relations as ids grouped by type. Related ids that
 * also appear in the included array are built into CrmObjects of their own, by a recursive call,
 * and added to Included. The id and module are assigned last, after fields and relations are
 * filled.
 */
using RestNet.DataObjects;
using RestNet.Helper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace RestNet.DataObjects
{
    public partial class CrmObject
    {
        public static CrmObject CreateCrmObject(Core.Module module, dynamic dynamicAttributes, dynamic crmid, dynamic relationships, dynamic included = null)
        {
            var crmObject = new CrmObject();

            if (dynamicAttributes != null)
            {
                foreach (var i in dynamicAttributes)
                {
                    string result = null;
                    var value = i.Value;
                    var valueType = value?.GetType();
                    // A JObject value is re-serialized to compact JSON. If parsing throws
                    // JsonReaderException, result stays null and the value falls through to the
                    // conversions below.
                    if (valueType == typeof(JObject))
                    {
                        try { result = JToken.Parse(value.ToString()).ToString(Formatting.None); } catch (JsonReaderException) { }
                    }
                    if (result == null)
                    {
                        if (valueType == typeof(JArray))
                        {
                            // An array is passed to ConvertToString whole. Any other token is
                            // unwrapped through its Value member first, so a JValue converts its
                            // underlying primitive.
                            result = (string)Helper.Utility.ConvertToString(i.Value, i.Value?.GetType(), null);
                        }
                        else
                        {
                            result = (string)Helper.Utility.ConvertToString(i.Value?.Value, i.Value?.Value?.GetType(), null);
                        }
                    }

                    crmObject.Fields.Add(i.Name, result);
                }
            }

            if (relationships != null)
            {
                // The outer loop walks the relationship entries. The inner loop reaches the
                // objects whose data member holds either one reference or an array of them.
                foreach (var i in relationships)
                {
                    foreach (var e in i)
                    {
                        if (e.data != null)
                        {
                            var rp = e.data as JArray;
                            // Only an empty array is skipped here. A non-empty array or a single
                            // object continues.
                            if (!(rp != null && !rp.HasValues))
                            {
                                var related = e.data as JArray;
                                // A non-empty array records every element. A single object is
                                // handled in the else branch.
                                if (related != null && related.HasValues)
                                {
                                    foreach (var relatedData in e.data)
                                    {
                                        // Relations keys by type and creates the id list on first
                                        // sight of it. For example, two "contacts" references end
                                        // up in one list, in the order they were read.
                                        if (!crmObject.Relations.ContainsKey(relatedData.type.Value))
                                        {
                                            crmObject.Relations.Add(relatedData.type.Value, new List<string>());
                                        }
                                        crmObject.Relations[relatedData.type.Value].Add(relatedData.id.Value);

                                        var inc = included as JArray;
                                        if (inc != null && inc.HasValues)
                                        {
                                            foreach (var dataIncluded in included)
                                            {
                                                if (dataIncluded.id == relatedData.id.Value)
                                                {
                                                    // Enum.Parse ignores case here, but it throws
                                                    // ArgumentException for a type name that matches no
                                                    // Core.Module member.
                                                    Core.Module mdl = Enum.Parse(typeof(Core.Module), dataIncluded.type.Value, true);
                                                    // The nested call gets null relationships and null
                                                    // included, so included objects carry only their
                                                    // fields, id and module.
                                                    var objInc = CrmObject.CreateCrmObject(mdl, dataIncluded.attributes, dataIncluded.id, null, null);
                                                    // The loop does not stop at the first match, so each
                                                    // included entry with this id adds its own object.
                                                    crmObject.Included.Add(objInc);
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // This branch is the single-object form of data, recorded the
                                    // same way as one array element.
                                    if (!crmObject.Relations.ContainsKey(e.data.type.Value))
                                    {
                                        crmObject.Relations.Add(e.data.type.Value, new List<string>());
                                    }
                                    crmObject.Relations[e.data.type.Value].Add(e.data.id.Value);

                                    var inc = included as JArray;
                                    if (inc != null && inc.HasValues)
                                    {
                                        foreach (var dataIncluded in included)
                                        {
                                            if (dataIncluded.id == e.data.id.Value)
                                            {
                                                Core.Module mdl = Enum.Parse(typeof(Core.Module), dataIncluded.type.Value, true);
                                                var objInc = CrmObject.CreateCrmObject(mdl, dataIncluded.attributes, dataIncluded.id, null, null);
                                                crmObject.Included.Add(objInc);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // The crmid value is stored exactly as it was passed in, without conversion.
            crmObject.CrmId = crmid;
            crmObject.Module = module;

            return crmObject;
        }
    }
}
