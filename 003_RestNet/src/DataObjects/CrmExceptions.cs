namespace RestNet.DataObjects;

/// <summary>
/// An error the CRM reported, carrying its detail text.
/// </summary>
public class CrmException : Exception
{
    public CrmException(string? message) : base(message) { }
}

/// <summary>
/// Any other failure of a request, wrapping what was thrown.
/// </summary>
public class UnknownException : Exception
{
    public UnknownException(string message, Exception inner) : base(message, inner) { }
}
