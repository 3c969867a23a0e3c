/*
 * Pages through CRM search results, either yielding each page as it arrives or collecting every
 * page into one list. Each round sets PageNumber and LastId on the CrmSearch, builds the URL,
 * issues a GET and turns the result into CrmObject data or deserialized JSON:API objects. Without
 * a caller sort order, the highest id on a page becomes the next LastId. A Limit shrinks the final
 * page. Both methods change the passed search's Fields, Buffer, PageNumber and LastId.
 */
using System.Collections;
using System.Reflection.Metadata;
using System.Text;
using MongoDB.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestNet.Core;
using RestNet.DataObjects;
using RestNet.Helper;

namespace RestNet.Managers;

public class SearchManager
{
    public static IEnumerable<List<T>> SearchFromItemInfoYield<T>(string baseUrl, CrmSearch search, CrmObjectInfo? itemInfo, FilterDefinition<T> filter) where T: class
    {
        // Relations are accepted only when T is CrmObject; for any other type a CrmException is
        // thrown before any request is made.
        if (typeof(T) != typeof(CrmObject) && search.CrmRelations is { Count: > 0 })
        {
            throw new CrmException("Use CrmRelations only with CrmObject");
        }
        int pageNumber = 1;
        int offset = 0;
        int lastId = 0;

        // Without explicit fields, and unless all data is requested, the search asks for the
        // type's mapped CRM fields.
        if (itemInfo != null && search.Fields == null && search.GetAllData == false)
        {
            search.Fields = itemInfo.GetCrmFields();
        }
            
        
        // The caller's buffer is kept before DefaultBuffer runs, because it sets both the offset
        // step and the full-page test.
        int initBuffer = search.Buffer;
        search.DefaultBuffer();
        bool useGivenSortOrder = search.SortOrder != null;
        

        while (true)
        {
            int pageBuffer = search.Buffer;
            
            // For example, with Limit 250 and buffer 100, the offset after two pages is 200, so
            // 100+200 > 250 and the third page asks for 50.
            if (search.Limit != null && pageBuffer + offset > search.Limit)
            {
                pageBuffer = search.Limit.Value - offset;
            }
            
            // Under the caller's sort order pages are found by their number, so the page size
            // stays and the last page is cut after it is read.
            if (search.SortOrder == null)
                search.Buffer = pageBuffer;
            search.PageNumber = pageNumber;
            search.LastId = lastId;
            
            bool hasData = false;
            var data = new List<T>();

            if (pageBuffer > 0)
            {
                StringBuilder request = UrlHelper.CreateSearchUrl(search, itemInfo, filter);
                string result = RestManager.GetRequest(baseUrl, request.ToString());
                // A 404 from GetRequest arrives as the string "404" and ends the search with no
                // further pages.
                if (result == ((int)System.Net.HttpStatusCode.NotFound).ToString())
                    yield break;
                data = typeof(T) == typeof(CrmObject) ? 
                    CrmObject.CreateDynamicData<T>(search.Id, search.Module, result, search.RootModule) : 
                    JsonHelper.JsonApiDeserialize<List<T>>(result);
                // Cutting to pageBuffer trims the last page when a caller sort order kept the full
                // Buffer in the request.
                data = data.Take(pageBuffer).ToList();
                if (data.Count > 0)
                {
                    hasData = true;
                    var json = JObject.Parse(result);
                    var jsonData = json["data"];
                    if (jsonData is JArray)
                    {
                        // The highest id is taken rather than the last one, so the result does not
                        // depend on the order of items within the page.
                        int highestIdOnPage = jsonData.OrderByDescending(c => (int)c["id"]).Select(c => (int)c["id"]).First();
                        if (!useGivenSortOrder)
                        {
                            lastId = highestIdOnPage;
                        }
                    }
                }
            }

            if (hasData)
            {
                // Offset advances in initBuffer steps, so after page 2 with buffer 100 it is 200.
                offset = pageNumber * initBuffer;
                pageNumber++;
                
                yield return data;
                
                // Another page is fetched only after a full page, and never when search.Id is
                // positive.
                if (data.Count >= initBuffer && data.Count >= search.Buffer && !(search.Id > 0))
                    continue;
            }
            break;
        }
    }
    
    public static IList SearchFromItemInfo<T>(string baseUrl, CrmSearch search, CrmObjectInfo? itemInfo, FilterDefinition<T> filter) where T: class
    {
        
        List<T> returnList = new List<T>();
        
        int pageNumber = 1;
        int offset = 0;
        int lastId = 0;

        if (itemInfo != null && search.Fields == null && search.GetAllData == false)
        {
            search.Fields = itemInfo.GetCrmFields();
        }
        
        
        int initBuffer = search.Buffer;
        search.DefaultBuffer();
        
        int pageBuffer;
        bool hasData;
        List<T> data;
        // Besides the tests in the yielding version, the loop also stops when this page's count
        // equals Limit. The comparison uses the page count, not the running total: with Limit 100
        // and buffer 100, the first page ends it.
        do
        { 
            pageBuffer = search.Buffer;
            
        if (search.Limit is not null && pageBuffer + offset > search.Limit)
            {
                pageBuffer = search.Limit.Value - offset;
            }
            
            // Under the caller's sort order pages are found by their number, so the page size
            // stays and the last page is cut after it is read.
            if (search.SortOrder == null)
                search.Buffer = pageBuffer;
            search.PageNumber = pageNumber;
            search.LastId = lastId;
            
            hasData = false;
            data = new List<T>();

            if (pageBuffer > 0)
            {
                StringBuilder request = UrlHelper.CreateSearchUrl(search, itemInfo, filter);
                string result = RestManager.GetRequest(baseUrl, request.ToString());
                if (result == ((int)System.Net.HttpStatusCode.NotFound).ToString())
                    return returnList;
                
                data = typeof(T) == typeof (CrmObject) ? 
                    CrmObject.CreateDynamicData<T>(search.Id, search.Module, result, search.RootModule) : 
                    JsonHelper.JsonApiDeserialize<List<T>>(result);
                data = data.Take(pageBuffer).ToList();
                
                if (data.Count > 0)
                {
                    hasData = true;
                    var json = JObject.Parse(result);
                    var jsonData = json["data"];
                    // LastId is updated only without a caller sort order, as in the yielding
                    // version.
                    if (jsonData is JArray && search.SortOrder == null)
                    {
                        lastId = jsonData.OrderByDescending(c => (int)c["id"]).Select(c => (int)c["id"]).First();
                        
                    }
                }
            }
            
            if (!hasData)
                return returnList;
            
            returnList.AddRange(data);
            offset = pageNumber * initBuffer;
            pageNumber++;
            
        } while (data.Count >= initBuffer && data.Count >= search.Buffer && search.Limit != data.Count && !(search.Id > 0));
        return returnList;
    }
}
