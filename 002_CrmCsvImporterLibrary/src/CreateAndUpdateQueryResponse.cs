/*
 * Response to a create or update call: one returned object in data.
 */
namespace CrmCsvImporterLibrary;

public class CreateAndUpdateQueryResponse
{
    public QueryResponseCrmObject? data { get; set; }
}
