namespace RestNet.DataObjects;

public partial class CrmObject
{
}
