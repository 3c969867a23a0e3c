/*
 * Response of a filtered query: meta reports a result count and field names, and data lists items
 * whose id, owner_id, version and value are all strings.
 */
namespace CrmCsvImporterLibrary
{
    public class FilterCountResponse
    {
        public Meta? meta { get; set; }
        public List<DataItem>? data { get; set; }
    }

    public class Meta
    {
        public int? results { get; set; }
        public List<string>? fields { get; set; }
    }

    public class DataItem
    {
        public string? id { get; set; }
        public string? owner_id { get; set; }
        public string? version { get; set; }
        public string? value { get; set; }
    }
}
