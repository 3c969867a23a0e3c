/*
 * Holds one serializable CRM record: an optional id, its module, string fields, named relation
 * lists and nested included records. The constructor creates every collection empty, so callers
 * can add without null checks.
 */
using System;
using System.Collections.Generic;
using RestNet.Core;

namespace RestNet.DataObjects
{
    [Serializable]
    public partial class CrmObject
    {
        public int? CrmId { get; set; }
        public Module Module;

        /// <summary>
        /// Lowercased text of Module's ToString, computed again on each read.
        /// </summary>
        public string ModuleLower { get { return this.Module.ToString().ToLower(); } }

        public Dictionary<string, string> Fields;
        public Dictionary<string, List<string>> Relations;

        public List<CrmObject> Included;

        public CrmObject()
        {
            Fields = new Dictionary<string, string>();
            Relations = new Dictionary<string, List<string>>();
            Included = new List<CrmObject>();
        }
    }
}
