using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using RestNet.Authenticators;
using RestNet.DataObjects;
using RestNet.Core;
using RestNet.Helper;
using RestNet.Managers;
using RestSharp;
using System.Linq.Expressions;

namespace RestNet
{
    /// <summary>
    /// Holds only the normalized base URL. Every call passes it to the static managers, so
    /// Authenticate must run first. Before that, _baseUrl is null on every request.
    /// </summary>
    public class CrmManagerBase
    {
        private string _baseUrl;
        public string ApiUrl { get => _baseUrl; }

        /// <summary>
        /// Authenticates and registers a managed session (handles token refresh automatically).
        /// </summary>
        public void Authenticate(string url, ICrmAuthenticator crmAuthenticator)
        {
            // Normalizing before Register makes the key registered here the same string that every
            // later call sends as its base URL.
            _baseUrl = RestManager.NormalizeBaseUrl(url);
            RestManager.Register(_baseUrl, crmAuthenticator);
        }

        /// <summary>
        /// Streams pages of results as List&lt;T&gt; batches. 
        /// </summary>
        /// <typeparam name="T">Type of item to return</typeparam>
        /// <param name="search">(optional) Search object including field selection, filters, and sorting.</param>
        /// <returns>IEnumerable&lt;List&lt;T&gt;&gt;</returns>
        public IEnumerable<List<T>> ExtendedSearchYield<T>(CrmSearch search = null) where T : class
        {
            // Passing a null search is allowed, because SearchItemsYield swaps it for a new
            // CrmSearch.
            return this.SearchItemsYield<T>(search, null);
        }

        /// <summary>
        /// Streams pages of results as List&lt;T&gt; batches. 
        /// </summary>
        /// <typeparam name="T">Type of object to return</typeparam>
        /// <param name="search">(optional) Search object including field selection, filters, and sorting.</param>
        /// <param name="filter">(optional) Filter object .</param>
        /// <returns>IEnumerable&lt;List&lt;T&gt;&gt;</returns>
        public IEnumerable<List<T>> ExtendedSearchYield<T>(CrmSearch search, FilterDefinition<T> filter) where T : class
        {
            return this.SearchItemsYield<T>(search, filter);
        }

        /// <summary>
        /// Streams pages of results as List&lt;T&gt; batches. 
        /// </summary>
        /// <typeparam name="T">Type of item to return</typeparam>
        /// <param name="filter">(optional) Filter object</param>
        /// <returns>IEnumerable&lt;List&lt;T&gt;&gt;</returns>
        public IEnumerable<List<T>> ExtendedSearchYield<T>(FilterDefinition<T> filter) where T : class
        {
            return this.SearchItemsYield<T>(new CrmSearch(), filter);
        }

        /// <summary>
        /// Streams pages of results as List&lt;T&gt; batches. 
        /// </summary>
        /// <typeparam name="T">Type of item to return</typeparam>
        /// <param name="search">(optional) Search object including field selection, filters, and sorting.</param>
        /// <param name="filter">(optional) Filter object .</param>
        /// <returns>IEnumerable&lt;List&lt;T&gt;&gt;</returns>
        public IEnumerable<List<T>> ExtendedSearchYield<T>(CrmSearch search, Expression<Func<T, bool>> filter) where T : class
        {
            // The lambda goes to the FilterDefinition<T> overload through MongoDB.Driver's
            // implicit conversion from Expression<Func<T, bool>>, so both filter styles share one
            // path.
            return this.SearchItemsYield<T>(search, filter);
        }

        /// <summary>
        /// Streams pages of results as List&lt;T&gt; batches. 
        /// </summary>
        /// <typeparam name="T">Type of item to return</typeparam>
        /// <param name="filter">(optional) Filter object</param>
        /// <returns>IEnumerable&lt;List&lt;T&gt;&gt;</returns>
        public IEnumerable<List<T>> ExtendedSearchYield<T>(Expression<Func<T, bool>> filter) where T : class
        {
            return this.SearchItemsYield<T>(new CrmSearch(), filter);
        }

        /// <summary>
        /// Executes a paged search against a CRM Schema. If the search is larger than the system page size, it will execute
        /// in batches to retrieve all results.
        ///
        /// If a page size of zero is provided, it will return all results.
        /// </summary>
        /// <typeparam name="T">Type of item to return</typeparam>
        /// <param name="search">(optional) Search object including field selection, filters, and sorting.</param>
        /// <returns></returns>
        private IEnumerable<List<T>> SearchItemsYield<T>(CrmSearch search, FilterDefinition<T> filter) where T : class
        {
            // This method has no yield of its own, so the object info lookup and the null check
            // run when it is called, not when the batches are enumerated.
            var itemInfo = Utility.GetObjectInfo(typeof(T), "");
            var items = SearchManager.SearchFromItemInfoYield<T>(this._baseUrl, search ?? new CrmSearch(), itemInfo, filter);

            return items;
        }

        /// <summary>
        /// Executes a paged search against a CRM Schema. If the search is larger than the system page size, it will execute
        /// in batches to retrieve all results.
        ///
        /// If a page size of zero is provided, it will return all results.
        /// </summary>
        /// <typeparam name="T">Type of item to return</typeparam>
        /// <param name="search">(optional) Search object including field selection, filters, and sorting.</param>
        /// <returns></returns>
        public List<T> ExtendedSearch<T>(CrmSearch search = null) where T : class
        {
            return this.SearchItems<T>(search, null);
        }

        /// <summary>
        /// Executes a paged search against a CRM Schema. If the search is larger than the system page size, it will execute
        /// in batches to retrieve all results.
        ///
        /// If a page size of zero is provided, it will return all results.
        /// </summary>
        /// <typeparam name="T">Type of item to return</typeparam>
        /// <param name="search">(optional) Search object including field selection, filters, and sorting.</param>
        /// <returns></returns>
        public List<T> ExtendedSearch<T>(CrmSearch search, FilterDefinition<T> filter) where T : class
        {
            return this.SearchItems<T>(search, filter);
        }

        public List<T> ExtendedSearch<T>(FilterDefinition<T> filter) where T : class
        {
            return this.SearchItems<T>(new CrmSearch(), filter);
        }

        public List<T> ExtendedSearch<T>(CrmSearch search, Expression<Func<T, bool>> filter) where T : class
        {
            return this.SearchItems<T>(search, filter);
        }

        public List<T> ExtendedSearch<T>(Expression<Func<T, bool>> filter) where T : class
        {
            return this.SearchItems<T>(new CrmSearch(), filter);
        }

        /// <summary>
        /// Executes a paged search against a CRM Schema. If the search is larger than the system page size, it will execute
        /// in batches to retrieve all results.
        ///
        /// If a page size of zero is provided, it will return all results.
        /// </summary>
        /// <typeparam name="T">Type of item to return</typeparam>
        /// <param name="search">(optional) Search object including field selection, filters, and sorting.</param>
        /// <returns></returns>
        private List<T> SearchItems<T>(CrmSearch search, FilterDefinition<T> filter) where T : class
        {
            var itemInfo = Utility.GetObjectInfo(typeof(T), "");
            var items = SearchManager.SearchFromItemInfo<T>(this._baseUrl, search ?? new CrmSearch(), itemInfo, filter);
            // Cast<T> throws InvalidCastException if any returned element is not a T. ToList
            // returns a new list that the caller owns.
            return items.Cast<T>().ToList();
        }

        /// <summary>
        /// Wrapper around the API for bulk updates. Does _NOT_ handle managed invokations.
        /// </summary>
        /// <param name="entitiesList">List of entity objects to save.</param>
        /// <param name="runFormulaLanguage">(optional) Set to an account's language code to run formula save semantics on a slot or subentity.</param>
        /// <param name="replaceNullStringsWithEmptyStrings">(optional) to indicate if null strings should be replaced with empty strings.</param>
        /// <returns>List of saved entities</returns>
        /// <example>
        /// var results = BulkEntitySave(countries);
        /// </example>
        public List<T> BulkEntitySave<T>(List<T> entitiesList, string runFormulaLanguage = null, bool replaceNullStringsWithEmptyStrings = true, bool truncateStringsThatAreTooLong = false) where T : class
        {
            var result = new List<T>();
            
            // This is an exact type match, so subclasses of CrmObject take the per-entity branch.
            if (typeof(T) == typeof(CrmObject))
            {
                // save CrmObjects
                result = SaveManager.SaveCrmObject(this._baseUrl, entitiesList, runFormulaLanguage, replaceNullStringsWithEmptyStrings, truncateStringsThatAreTooLong);
            }
            else
            {
                // save any other type
                foreach (var entity in entitiesList)
                {
                    result.Add(SaveManager.SaveObject(this._baseUrl, entity, runFormulaLanguage, replaceNullStringsWithEmptyStrings, truncateStringsThatAreTooLong));
                }
            }

            return result;
        }

        /// <summary>
        /// Validates and uploads a list of files.
        /// </summary>
        /// <param name="entitiesList"></param>
        /// <returns></returns>
        public List<FileUploadResponse> UploadFiles(List<FileUpload> entitiesList)
        {
            // Every entry is validated before UploadFiles is called. If any Validate throws,
            // nothing is handed to the upload.
            foreach (var entity in entitiesList)
            {
                entity.Validate();
            }
            return SaveManager.UploadFiles(this._baseUrl, entitiesList);
        }

        /// <summary>
        /// Wrapper around BulkEntitySave for a single item.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity">Entity object to save.</param>
        /// <param name="runFormulaLanguage">(optional) Set to an account's language code to run formula save semantics on a slot or subentity.</param>
        /// <returns>The saved entity</returns>
        /// <example>
        /// EntityUpsert(myNewAccountObject);
        /// </example>
        public T BulkEntitySave<T>(T entity, string runFormulaLanguage = null, bool replaceNullStringsWithEmptyStrings = true, bool truncateStringsThatAreTooLong = false) where T : class
        {
            // The list is only used by the CrmObject branch, because SaveCrmObject takes a list.
            var entities = new List<T>
            {
                entity
            };

            // handle direct C# objects with SaveObject
            if (typeof(T) != typeof(CrmObject))
            {
                return SaveManager.SaveObject(this._baseUrl, entity, runFormulaLanguage, replaceNullStringsWithEmptyStrings, truncateStringsThatAreTooLong);
            }
            else 
            {
                // handle json returns
                var result = SaveManager.SaveCrmObject(this._baseUrl, entities, runFormulaLanguage, replaceNullStringsWithEmptyStrings, truncateStringsThatAreTooLong);
                // Returns null if SaveCrmObject returns no items.
                return result.FirstOrDefault();
            }
        }

        public void DeleteEntity(Module module, string id)
        {
            DeleteManager.DeleteEntity(this._baseUrl, module, id);
        }

        /// <summary>
        /// Execute a module tool on a specific CRM build
        /// </summary>
        /// <param name="targetCrmId"></param>
        /// <param name="module"></param>
        /// <param name="moduleToolId"></param>
        /// <param name="languageCode"></param>
        /// <returns></returns>
        public string RunModuleTool(int targetCrmId, Module module, int moduleToolId, string languageCode)
        {
            return RestManager.RunModuleTool(this._baseUrl, targetCrmId, module, moduleToolId, languageCode);
        }

        public string LoadSchema(string module = null)
        {
            return RestManager.LoadSchema(this._baseUrl, module);
        }

        public Dictionary<string, SchemaAttributeProperties> GetEditableFieldsFromSchema(string module)
        {
            return RestManager.GetEditableFieldsFromSchema(this._baseUrl, module);
        }


        public Dictionary<string, SchemaAttributeProperties> GetFieldsFromSchema(string module)
        {
            return RestManager.GetFieldsFromSchema(this._baseUrl, module);
        }


        /// <summary>
        /// Makes an API request on an arbitrary route.
        /// </summary>
        /// <param name="method">HTTP method</param>
        /// <param name="resourceUrl">Route of the target resource under the API root (e.g. schema)</param>
        /// <param name="body">Request body.</param>
        /// <returns>RestResponse object.</returns>
        public RestResponse RestRequest(Method method, string resourceUrl, string body)
        {
            return RestManager.RestRequest(this._baseUrl, method, resourceUrl, body);
        }
    }
}
