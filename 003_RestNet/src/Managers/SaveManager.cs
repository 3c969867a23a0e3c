using MongoDB.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestNet.Core;
using RestNet.DataObjects;
using RestNet.Helper;
using RestSharp;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace RestNet.Managers;

/// <summary>
/// Creates a record or updates it based on its id, and can fill empty required text and shorten
/// text that is too long before sending.
/// </summary>
public class SaveManager
{
    private static readonly List<string> _stringInternalTypes = new() { "string", "text" };
    /// <summary>
    /// Modules that accept a formula language on save; for any other module SanitizeFormulaLanguage
    /// clears the value so it is not sent.
    /// </summary>
    private static List<Module> validModulesForFormulas = new()
    {
        Module.Accounts,
        Module.Organizations,
        Module.Activities,
        Module.Campaigns,
        Module.Contacts,
        Module.Contract2s,
        Module.Faqs,
        Module.Invoices,
        Module.Leads,
        Module.Payments,
        Module.Potentials,
        Module.Price_Books,
        Module.Products,
        Module.Projects,
        Module.Purchase_Orders,
        Module.Quotes,
        Module.Receipts,
        Module.Spaces,
        Module.Tickets,
        Module.Vendors,
        Module.Files,
        Module.Mass_Mailings,
        Module.Relations,
        Module.Sales_Orders
    };

    
    public static T SaveObject<T>(string baseUrl, T entity, string runFormulaLanguage, bool replaceNullStringsWithEmptyStrings, bool truncateStringsThatAreTooLong) 
        where T : class
    {
        var crmObjectInfo = Utility.GetObjectInfo(entity.GetType());

        // The id is read before the string rules run, so whether this is a PATCH or a POST depends
        // only on the id the caller set.
        var id = GetId(entity, crmObjectInfo);
        
        if (replaceNullStringsWithEmptyStrings)
        {
            Utility.ReplaceNullStringsWithEmptyStringsSchemaCheckRecursive(baseUrl, entity);
        }

        if (truncateStringsThatAreTooLong)
        {
            Utility.TruncateStringsThatAreTooLongSchemaCheckRecursive(baseUrl, entity);
        }
        
        // This must run before the request is built, because a module outside the list would
        // otherwise receive a formula language.
        runFormulaLanguage = SanitizeFormulaLanguage(crmObjectInfo.Module, runFormulaLanguage);

        string request;

        // A non-null id means the record exists and is updated with PATCH; a null id creates it
        // with POST and no id in the URL.
        if (id != null)
        {
            request = RestRequest(baseUrl, JsonHelper.JsonApiSerialize(entity, crmObjectInfo), Method.Patch, crmObjectInfo.ModuleLower, runFormulaLanguage, id.ToString(), crmObjectInfo);
        }
        else
        {
            request = RestRequest(baseUrl, JsonHelper.JsonApiSerialize(entity, crmObjectInfo), Method.Post, crmObjectInfo.ModuleLower, runFormulaLanguage, "", crmObjectInfo);
        }
        
        return JsonHelper.JsonApiDeserialize<T>(request);
    }

    /// <summary>
    /// SaveCrmObject is mostly created for saving of CrmObject and with nullstring
    /// </summary>
    /// <param name="baseUrl"></param>
    /// <param name="entitiesList"></param>
    /// <param name="runFormulaLanguage"></param>
    /// <param name="replaceNullStringsWithEmptyStrings"></param>
    /// <param name="truncateStringsThatAreTooLong"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    public static List<T> SaveCrmObject<T>(string baseUrl, List<T> entitiesList, string runFormulaLanguage, bool replaceNullStringsWithEmptyStrings, bool truncateStringsThatAreTooLong) 
        where T: class
    {
        var returnList = new List<T>();
        
        // Each item is cast to CrmObject, so a list of any other type throws InvalidCastException
        // on the first element.
        foreach (CrmObject entity in entitiesList.Cast<CrmObject>())
        {
            string serialized;
            if (replaceNullStringsWithEmptyStrings)
            {
                // A null field becomes an empty string only when the module schema marks it as
                // text or string and explicitly not nullable; a field missing from the schema is
                // left null.
                foreach (var item in entity.Fields)
                {
                    if (item.Value == null)
                        if (RestManager.TryGetModuleSchema(baseUrl, entity.ModuleLower, out var schema) && schema is not null && schema.TryGetValue(item.Key, out var attributes))
                            if (attributes is not null && _stringInternalTypes.Contains(attributes.InternalType))
                                if (attributes.Nullable is not null && attributes.Nullable == false)
                                    entity.Fields[item.Key] = string.Empty;
                }
            }

            if (truncateStringsThatAreTooLong)
            {
                // Only the "string" type is shortened, not "text", and only when the schema gives
                // a size smaller than the value; a Size of 10 cuts a 15-character value to its
                // first 10 characters.
                foreach (var item in entity.Fields)
                {
                    if (item.Value != null)
                        if (RestManager.TryGetModuleSchema(baseUrl, entity.ModuleLower, out var schema) && schema is not null && schema.TryGetValue(item.Key, out var attributes))
                            if (attributes is not null && attributes.InternalType == "string")
                                if (attributes.Size is not null && attributes.Size < item.Value.Length)
                                    entity.Fields[item.Key] = item.Value.Substring(0, (attributes.Size ?? throw new Exception("Size was null")));
                }
            }
            
            var crmObjectJson = new CrmObjectJson()
            {
                Data = new Data()
                {
                    Type = entity.ModuleLower,
                    Id = entity.CrmId is not null && entity.CrmId.ToString() is not null && !string.IsNullOrEmpty(entity.CrmId.ToString()) ? entity.CrmId.ToString() : null,
                    Attributes = entity.Fields
                }
            };

            // Checked per item, so a module that takes no formulas does not clear them for later
            // items in the list.
            var formulaLanguage = SanitizeFormulaLanguage(entity.Module, runFormulaLanguage);
            serialized = JsonHelper.JsonApiSerialize(crmObjectJson);
            
            // This is how you will update a CrmObject - Checks if there is an CrmId, which you have to specify your self.
            if (entity.CrmId is not null && entity.CrmId.ToString() is not null && !string.IsNullOrEmpty(entity.CrmId.ToString()))
            {
                var request = RestRequest(baseUrl, serialized, Method.Patch, entity.ModuleLower, formulaLanguage,
                    entity.CrmId.ToString());
                returnList.AddRange(CrmObject.CreateDynamicData<T>(entity.CrmId, entity.Module, request));
            }
            else
            {
                var request = RestRequest(baseUrl, serialized, Method.Post, entity.ModuleLower, formulaLanguage);
                // A new record has no id yet, so 0 is passed in its place.
                returnList.AddRange(CrmObject.CreateDynamicData<T>(0, entity.Module, request));
            }
        }
        return returnList;
    }
    
    /// <summary>
    /// For some requests we can validate Formula Language, but not for all. So we check if we should or not.
    /// </summary>
    /// <param name="moduleForFormulas"></param>
    /// <param name="runFormulaLanguage"></param>
    /// <returns></returns>
    private static string SanitizeFormulaLanguage(Module moduleForFormulas, string runFormulaLanguage)
    {
        if (string.IsNullOrWhiteSpace(runFormulaLanguage))
        {
            return runFormulaLanguage;
        }

        if (validModulesForFormulas.Contains(moduleForFormulas))
        {
            return runFormulaLanguage;
        }

        return "";
    }

    /// <summary>
    /// Since we have a lot of requests that needs to be POST and PATCH we use this function.
    /// Here we take the Header, url, method and content.
    /// </summary>
    /// <param name="baseUrl"></param>
    /// <param name="serialized"></param>
    /// <param name="method"></param>
    /// <param name="module"></param>
    /// <param name="id"></param>
    /// <returns></returns>
    private static string RestRequest(string baseUrl, string serialized, Method method, string module, string runFormulaLanguage, string id = "", CrmObjectInfo info = null)
    {
       var request = UrlHelper.CreateRequestUrl(module, id, info);
       
       return RestManager.PostPatchRequest(baseUrl, request, method, serialized, runFormulaLanguage);
    }
    
    /// <summary>
    /// Find the 'ID' property once, and then get the value from objects of type T. Should only access reflection once per type.
    /// </summary>
    /// <param name="entity"></param>
    /// <param name="info"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    private static object? GetId<T>(T entity, CrmObjectInfo info) where T : class
    {
        string idProperty = info.Fields.FirstOrDefault(i => i.CrmName == "id")?.Name;
        if (idProperty == null)
            return null;
        
        var prop = entity.GetType().GetProperty(idProperty);
        return prop?.GetValue(entity);
    }

    public static List<FileUploadResponse> UploadFiles(string baseUrl, List<FileUpload> entitiesList)
    {
        var returnList = new List<FileUploadResponse>();
        
        foreach (FileUpload entity in entitiesList)
        {
            // Every upload targets the record's files endpoint, so CrmId must be set.
            var request = $"{UrlHelper.CreateRequestUrl(entity.ModuleLower, entity.CrmId.ToString())}/files";
            returnList.Add(RestManager.FileUploadRequest(baseUrl, request, entity.Path));
        }
        
        return returnList;
    }
}
