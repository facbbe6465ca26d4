// Stand-in for ArcGIS Pro's ArcGIS.Core (see README.md): the exceptions that the stand-in throws.
namespace ArcGIS.Core.Data.Exceptions;

public class GeodatabaseException : Exception
{
    public GeodatabaseException(string message) : base(message) { }
    public GeodatabaseException(string message, Exception innerException) : base(message, innerException) { }
}
