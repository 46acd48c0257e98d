using System;

namespace Sustainsys.Saml2;

/// <summary>
/// Receives the library's log messages; the host hands in the implementation.
/// </summary>
public interface ILoggerAdapter
{
    void WriteInformation(string message);

    void WriteError(string message, Exception ex);

    void WriteVerbose(string message);
}
