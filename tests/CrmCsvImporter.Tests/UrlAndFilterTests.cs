using CrmCsvImporterLibrary;
using RestNet.Core;
using RestNet.DataObjects;
using RestNet.Helper;

namespace CrmCsvImporter.Tests;

public class UrlAndFilterTests
{
    [Fact]
    public void SearchUrlCarriesModuleIncludeFieldsSortAndPage()
    {
        var search = new CrmSearch
        {
            Module = Module.Contacts,
            Fields = ["first_name", "email"],
            CrmRelations = [new CrmRelation(TasksRelations.Owner)],
            SortOrder = new CrmSortOrder { Order = SearchOrder.Desc, Field = ["last_name"] },
            Buffer = 20,
            PageNumber = 2,
        };

        var url = UrlHelper.CreateSearchUrl<CrmObject>(search).ToString();

        Assert.Equal("/contacts?include=owner&fields[contacts]=first_name,email&sort=-last_name&page[size]=20&page[number]=2", url);
    }

    [Fact]
    public void SqlFilterNestsConditionsAsTheCrmReadsThem()
    {
        var filter = SqlFilter.And(SqlFilter.Eq("status", 1), SqlFilter.In("id", ["4", "5"]), SqlFilter.Between("created", "a", "b"));

        Assert.Equal("{\"$and\":[{\"$eq\":[\"status\",1]},{\"$in\":[\"id\",[\"4\",\"5\"]]},{\"$between\":[\"created\",\"a\",\"b\"]}]}",
            System.Text.Json.JsonSerializer.Serialize(filter));
    }
}
