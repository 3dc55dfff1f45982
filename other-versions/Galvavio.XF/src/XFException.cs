using System;
using System.Runtime.Serialization;

namespace Galvavio.XF;

/// <summary>
/// Internal, so callers outside this assembly can only catch it as a plain Exception.
/// </summary>
[Serializable]
internal class XFException : Exception
{
    /// <summary>
    /// Keeps the inner message and sets the original exception as InnerException.
    /// </summary>
    public XFException(Exception e)
        : base(e.Message, e)
    {
    }

    public XFException(String message, Exception e)
        : base(message, e)
    {
    }

    public XFException(String message)
        : base(message)
    {
    }

    /// <summary>
    /// Serialization constructor to restore an exception across an AppDomain.
    /// </summary>
    public XFException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
}
