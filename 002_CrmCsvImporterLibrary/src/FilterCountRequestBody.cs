/*
 * Request body for a filtered query, with from, include, select, a nested where condition and
 * options, plus SqlFilter helpers that build that condition as nested dictionaries.
 */
using System.Collections.Generic;

namespace CrmCsvImporterLibrary
{
    public class FilterCountRequestBody
    {
        public string? from { get; set; }
        public string? include { get; set; }
        public string? select { get; set; }
        public Dictionary<string, object>? where { get; set; }
        public Options? options { get; set; }
    }

    public class Options
    {
        public bool? kpi { get; set; }
    }

    /// <summary>
    /// Each helper returns a one-key dictionary whose key is the operator and whose value is an
    /// array of the field name followed by the operands; And and Or take other such dictionaries,
    /// so conditions nest. For example, And(Eq("status", "open"), LessThan("amount", "10"))
    /// serialized with System.Text.Json gives
    /// {"$and":[{"$eq":["status","open"]},{"$lt":["amount","10"]}]}.
    /// </summary>
    public static class SqlFilter
    {
        public static Dictionary<string, object> Between(string field, string from, string to)
        {
            return new Dictionary<string, object>
            {
                ["$between"] = new object[] { field, from, to }
            };
        }

        public static Dictionary<string, object> Eq(string field, object value)
        {
            return new Dictionary<string, object>
            {
                ["$eq"] = new object[] { field, value }
            };
        }

        /// <summary>
        /// params accepts any number of conditions; a call with none yields an empty $and array.
        /// </summary>
        public static Dictionary<string, object> And(params object[] filters)
        {
            return new Dictionary<string, object>
            {
                ["$and"] = filters
            };
        }

        public static Dictionary<string, object> Or(params object[] filters)
        {
            return new Dictionary<string, object>
            {
                ["$or"] = filters
            };
        }

        public static Dictionary<string, object> LessThan(string field, string value)
        {
            return new Dictionary<string, object>
            {
                ["$lt"] = new object[] { field, value }
            };
        }

        public static Dictionary<string, object> GreaterThan(string field, string value)
        {
            return new Dictionary<string, object>
            {
                ["$gt"] = new object[] { field, value }
            };
        }

        public static Dictionary<string, object> Ne(string field, object value)
        {
            return new Dictionary<string, object>
            {
                ["$ne"] = new object[] { field, value }
            };
        }

        /// <summary>
        /// The list stays a single element, so it serializes as a nested array such as
        /// ["field",["a","b"]].
        /// </summary>
        public static Dictionary<string, object> In(string field, List<string> value)
        {
            return new Dictionary<string, object>
            {
                ["$in"] = new object[] { field, value }
            };
        }
    }
}
