/*
 * Deletes one CRM record by sending a delete request for a lowercase module/id route under the
 * base URL.
 */
using RestNet.Core;
using RestNet.DataObjects;
using RestSharp;
using System.Dynamic;

namespace RestNet.Managers
{
    public class DeleteManager
    {
        public static void DeleteEntity(string baseUrl, Module module, string id)
        {
            // A module whose string form is Account with id 42 yields the route account/42.
            string resUrl = $"{module.ToString().ToLower()}/{id}";
            RestManager.DeleteRequest(baseUrl, resUrl);
        }
    }
}
