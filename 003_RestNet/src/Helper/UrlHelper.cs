/*
 * Builds relative request URLs with include, fields[...], filter, sort and page[...] query
 * parameters from a module name, a CrmSearch and a CrmObjectInfo relation tree. A MongoDB
 * FilterDefinition is rendered to BSON, rewritten so plain field/value pairs become $eq
 * expressions under a top-level $and, and sent as URL-encoded JSON. The helpers share only the
 * StringBuilder they append to. SetSign picks '?' or '&' from what is already in it, so the order
 * of appends decides the separators.
 */
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using RestNet.Core;
using RestNet.DataObjects;

namespace RestNet.Helper;

public static class UrlHelper
{
    /// <summary>
    /// Returns 'module' or 'module/id' without a leading slash, plus include and field lists when
    /// info has relations. Example: module 'accounts', id '7' and one relation with RelationMethod
    /// 'Contacts', ModuleLower 'contacts' and fields 'Name','Email' give
    /// 'accounts/7?include=contacts&amp;fields[contacts]=name,email'.
    /// </summary>
    public static string CreateRequestUrl(string module, string id, CrmObjectInfo? info = null)
    {
        var sb = new StringBuilder();
        sb.Append(string.IsNullOrEmpty(id) ? module ?? "" : module + "/" + id);
        if (info == null || !info.Relations.Any())
        {
            return sb.ToString();
        }

        var include = new List<string>();
        foreach (var relation in info.Relations)
        {
            // The include name falls back to ModuleLower when RelationMethod is empty, while the
            // fields keys below always use ModuleLower.
            include.Add(!string.IsNullOrEmpty(relation.RelationMethod) ? relation.RelationMethod.ToLower() : relation.ModuleLower);
        }

        sb.Append("?include=" + string.Join(",", include));
        IncludeDeeperRelationModules(info, sb);

        foreach (var relation in info.Relations)
        {
            sb.Append($"&fields[{relation.ModuleLower}]=" +
                      string.Join(",", relation.Fields.Select(item => item.CrmName.ToLower()).ToList()));
            IncludeDeeperRelationFields(sb, relation);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Scalars under non-$ names become {$eq:[name, value]}, e.g. {status:'open'} gives
    /// {$eq:['status','open']}. Scalars under $ names are kept, and sub-documents, including those
    /// inside arrays, are rewritten recursively. {$or:[{a:1},{b:2}]} has no plain pair at its own
    /// level, so it keeps its shape with each item rewritten.
    /// </summary>
    private static BsonDocument TransformToUseEq(BsonDocument doc)
    {
        var newDoc = new BsonDocument();
        var conditions = new BsonArray();

        foreach (var element in doc.Elements)
        {
            if (element.Value is BsonDocument bsonDocument)
            {
                var newValue = TransformToUseEq(bsonDocument);
                newDoc.Add(element.Name, newValue);
            }
            else if (element.Value is BsonArray array)
            {
                var newArray = new BsonArray();
                foreach (var item in array)
                {
                    if (item is BsonDocument itemDocument)
                    {
                        newArray.Add(TransformToUseEq(itemDocument));
                    }
                    else
                    {
                        newArray.Add(item);
                    }
                }

                newDoc.Add(element.Name, newArray);
            } else if (!element.Name.StartsWith("$"))
            {
                var newArray = new BsonArray() { element.Name, element.Value };

                var condition = new BsonDocument("$eq", newArray);
                conditions.Add(condition);
            }
            else
            {
                newDoc.Add(element.Name, element.Value);
            }
        }

        // Two or more conditions become one $and, e.g. {a:1, b:2} gives
        // {$and:[{$eq:[a,1]},{$eq:[b,2]}]}; when any plain pair exists, the operators collected in
        // newDoc join it as conditions of their own.
        if (conditions.Count > 0)
        {
            foreach (var element in newDoc.Elements)
                conditions.Add(new BsonDocument(element.Name, element.Value));
        }

        if (conditions.Count > 1)
        {
            return new BsonDocument("$and", conditions);
        }
        else if (conditions.Count == 1)
        {
            // A single condition is returned bare, e.g. {a:1} gives {$eq:['a',1]}; WrapWithAnd
            // later puts it under $and.
            return conditions[0].AsBsonDocument;
        }

        // Without plain pairs the shape is kept, e.g. {age:{$gt:5}} comes back unchanged.
        return newDoc;
    }
    
    /// <summary>
    /// A document that is exactly {$and:[...]} is returned as is. Otherwise each top-level element
    /// becomes its own one-element document, so {$eq:['a',1]} gives {$and:[{$eq:['a',1]}]}.
    /// </summary>
    private static BsonDocument WrapWithAnd(BsonDocument doc)
    {
        if (doc.ElementCount == 1 && doc.Names.First() == "$and")
        {
            return doc;
        }

        var conditions = new BsonArray();
        foreach (var element in doc.Elements)
        {
            var newElement = new BsonDocument(element.Name, element.Value);
            conditions.Add(newElement);
        }

        return new BsonDocument("$and", conditions);
    }
    
    /// <summary>
    /// Returns a URL starting with '/': '/root/id/module' when RootModule and Id are set,
    /// '/module/id' when only Id is set, otherwise '/module'. Query parameters follow in a fixed
    /// order: include, fields, filter, sort, then pagination.
    /// </summary>
    public static StringBuilder CreateSearchUrl<T>(CrmSearch search, CrmObjectInfo itemInfo = null, FilterDefinition<T> filter = null)
    {
        if (filter != null)
        {
            var renderedFilter = filter.Render(BsonSerializer.SerializerRegistry.GetSerializer<T>(), BsonSerializer.SerializerRegistry);

            var rewrittenFilter = WrapWithAnd(TransformToUseEq(renderedFilter));
            // The rewritten document, round-tripped through JSON, replaces filter as a plain BSON
            // document filter, which SetSearchConditions renders again.
            var json = rewrittenFilter.ToJson(new JsonWriterSettings() { Indent = true });
            var newFilter = BsonDocument.Parse(json);
            filter = newFilter;
        }

        var module = itemInfo != null ? itemInfo.ModuleLower : search.Module.ToString().ToLower();
        var searchUrl = new StringBuilder();

        if (search.RootModule != null && search.Id != null)
        {
            searchUrl.Append($"/{search.RootModule.ToString().ToLower()}/{search.Id}");
        }

        searchUrl.Append($"/{module}");

        if (search.RootModule == null && search.Id != null)
        {
            searchUrl.Append($"/{search.Id}");
        }

        if (itemInfo != null && itemInfo.Relations.Any())
        {
            // Here include names come only from RelationMethod; search.CrmRelations is used only
            // when itemInfo has no relations.
            searchUrl.Append("?include=" + string.Join(",", itemInfo.Relations.Select(item => item.RelationMethod.ToLower()).ToList()));
            IncludeDeeperRelationModules(itemInfo, searchUrl);
        }
        else if (search.CrmRelations != null && search.CrmRelations.Any())
        {
            searchUrl.Append("?include=" + string.Join(",", search.CrmRelations.Select(i => i.Method.ToLower())));
        }

        // Opens the query string or adds '&', whether or not a fields list follows.
        SetSign(searchUrl);
        if (search.Fields != null && search.Fields.Any())
        {
            searchUrl.Append($"fields[{module}]=" +
                             string.Join(",", search.Fields));
        }

        if (itemInfo?.Relations != null)
        {
            // Include fields for included relation
            foreach (var itemRelation in itemInfo.Relations)
            {
                // GetAllData drops each direct relation's field list, but nested relation fields
                // are still added.
                if (!search.GetAllData)
                {
                    searchUrl.Append($"&fields[{itemRelation.RelationMethod.ToLower()}]=" +
                                     string.Join(",", itemRelation.Fields.Select(item => item.CrmName.ToLower()).ToList()));
                }

                IncludeDeeperRelationFields(searchUrl, itemRelation);
            }
        }

        // SetSearchConditions adds 'sort=id' only when SortOrder is null, and SetSortConditions
        // adds a sort only when it is set, so a single sort parameter results.
        SetSearchConditions(searchUrl, filter, search);
        // Include sort conditions if set
        SetSortConditions(search, searchUrl);

        // Is set for search criteria role, get positions etc.
        SetPaginationConditions(search, searchUrl);

        return searchUrl;
    }

    /// <summary>
    /// Appends fields[ModuleLower] lists for every relation below the given one, depth first; the
    /// given relation's own fields are left to the caller.
    /// </summary>
    private static void IncludeDeeperRelationFields(StringBuilder searchUrl, CrmObjectInfo itemRelation)
    {
        foreach (var nestedRelation in itemRelation.Relations)
        {
            searchUrl.Append($"&fields[{nestedRelation.ModuleLower}]=" +
                             string.Join(",", nestedRelation.Fields.Select(item => item.CrmName.ToLower()).ToList()));
            IncludeDeeperRelationFields(searchUrl, nestedRelation);
        }
    }

    /// <summary>
    /// Adds dotted include paths such as ",parent.child" for relations that have their own
    /// relations; recursion covers deeper levels, each under its full path (",parent.child.grandchild").
    /// </summary>
    private static void IncludeDeeperRelationModules(CrmObjectInfo itemInfo, StringBuilder searchUrl, string prefix = "")
    {
        if (itemInfo.Relations.Any(i => i.Relations.Any()))
        {
            foreach (var nestedRelation in itemInfo.Relations)
            {
                if (nestedRelation.Relations.Count() != 0)
                {
                    searchUrl.Append("," + string.Join(",",
                                         nestedRelation.Relations.Select(item => $"{prefix}{nestedRelation.RelationMethod.ToLower()}." + item.RelationMethod.ToLower()).ToList()));
                }

                IncludeDeeperRelationModules(nestedRelation, searchUrl, $"{prefix}{nestedRelation.RelationMethod.ToLower()}.");
            }
        }
    }

    /// <summary>
    /// Does nothing after a trailing '&amp;'; otherwise appends '?' if the URL has none yet, else
    /// '&amp;'.
    /// </summary>
    private static void SetSign(StringBuilder searchUrl)
    {
        if (!searchUrl.ToString().EndsWith("&"))
        {
            searchUrl.Append(!searchUrl.ToString().Contains("?") ? "?" : "&");
        }
    }

    /// <summary>
    /// page[number] is sent only when PageNumber has a value and either a sort order is set or the
    /// page is 1. For example, PageNumber 3 without SortOrder sends just page[size], and the id
    /// &gt; LastId filter from SetSearchConditions is then the only offset.
    /// </summary>
    private static void SetPaginationConditions(CrmSearch search, StringBuilder searchUrl)
    {
        SetSign(searchUrl);
        searchUrl.Append($"page[size]={search.Buffer}");

        if (search.SortOrder != null || search.PageNumber == 1)
        {
            if (search.PageNumber != null)
            {
                SetSign(searchUrl);
                searchUrl.Append($"page[number]={search.PageNumber}");
            }
        }
    }

    private static void SetSortConditions(CrmSearch search, StringBuilder searchUrl)
    {
        if (search.SortOrder == null)
        {
            return;
        }

        SetSign(searchUrl);

        searchUrl.Append("sort=");
        if (search.SortOrder.Order == SearchOrder.Desc)
        {
            searchUrl.Append("-");
        }

        searchUrl.Append(string.Join(",", search.SortOrder.Field));
    }

    /// <summary>
    /// A LastId above zero adds id &gt; LastId, ANDed with any given filter, e.g. LastId 500 adds
    /// id &gt; 500. This part is added after the $eq rewrite in CreateSearchUrl, so it keeps the
    /// plain query form.
    /// </summary>
    private static void SetSearchConditions<T>(StringBuilder searchUrl, FilterDefinition<T> filter, CrmSearch search)
    {
        var definitionBuilder = Builders<T>.Filter;
        var filterCrmQuery = filter;

        if (search.LastId > 0)
        {
            var lastIdFilter = definitionBuilder.Gt("id", search.LastId);
            filterCrmQuery = filterCrmQuery == null ? lastIdFilter : definitionBuilder.And(filterCrmQuery, lastIdFilter);
        }

        if (filterCrmQuery != null)
        {
            var joinedFilter = filterCrmQuery;

            // The builder's Empty filter is sent as is; anything else is wrapped by And, even a
            // single filter.
            if (filterCrmQuery != definitionBuilder.Empty)
            {
                joinedFilter = definitionBuilder.And(filterCrmQuery);
            }

            SetSign(searchUrl);
            searchUrl.Append("filter=");
            
            var filterToUse = GetRenderedFilter(joinedFilter);
            searchUrl.Append(filterToUse);
        }
        
        if (search.SortOrder == null)
        {
            SetSign(searchUrl);
            searchUrl.Append("sort=id");
        }
    }

    private static string GetRenderedFilter<T>(FilterDefinition<T> filter)
    {
        var registry = BsonSerializer.SerializerRegistry;
        var serializer = registry.GetSerializer<T>();

        // The rendered filter is URL-encoded, so its quotes and characters such as &, # or + reach
        // the server as written.
        return Uri.EscapeDataString(filter.Render(serializer, registry).ToString());
    }
}
