using System.Reflection;
using JsonApiSerializer;
using MongoDB.Bson.Serialization.Attributes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestNet.Core;
using Module = RestNet.Core.Module;

namespace RestNet.DataObjects;

public partial class CrmObject
{
  /// <summary>
  /// Method to create CRM relational object
  /// </summary>
  public static List<T> CreateDynamicData<T>(int? id, Module module, string content, Module? rootModule = null)
    where T : class
  {
    // deserialize object from response
    dynamic data = JsonConvert.DeserializeObject(content, new JsonApiSerializerSettings());
    // Always returns a list: one item per element of data.data on the list path, or exactly one
    // item on the single-record path.
    List<T> objs = [];

    // A supplied rootModule forces the list path even when id is set, so data.data is treated as
    // an array.
    if (id == null || rootModule != null)
    {
      foreach (var d in data.data)
      {
        // Collects, per record, only the included entries whose type and id match one of its
        // relationships.
        dynamic extra = new JArray();
        if (d.relationships != null)
        {
          foreach (var t in d.relationships)
          {
            dynamic f = t.First;

            // A document without included records has nothing to collect.
            if (f != null && f.data != null && data.included != null)
            {
              // A to-many relationship holds an array of references, empty or not; anything else
              // goes to the else branch as a single reference.
              JArray ja = f.data is JArray array ? array : [];
              if (f.data is JArray)
              {
                foreach (dynamic v in ja)
                {
                foreach (dynamic inc in data.included)
                {
                if (v.id == inc.id && v.type == inc.type)
                {
                  extra.Add(inc);
                }
                }
                }
              }
              else
              {
                foreach (dynamic inc in data.included)
                {
                if (f.data.id == inc.id && f.data.type == inc.type)
                {
                  extra.Add(inc);
                }
                }
              }
            }
          }
        }

        objs.Add(CreateCrmObject(module, d.attributes, d.id, d.relationships, extra));
      }
    }
    else // parents and children
    {
      // A single record receives the whole included set unfiltered.
      objs.Add(CreateCrmObject(module, data.data.attributes, data.data.id, data.data.relationships, data.included));
    }

    return objs;
  }
}
