// Stand-in for the nopCommerce host: the host's exception type, written from the plug-in's calls.
namespace Nop.Core;

/// <summary>
/// An error raised by the host or a plug-in
/// </summary>
public partial class NopException : Exception
{
    public NopException()
    {
    }

    public NopException(string message) : base(message)
    {
    }

    public NopException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
