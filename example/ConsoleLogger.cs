/*
 * Writes each library log message to the console, prefixed with its level, and appends the
 * exception's text to errors.
 */
using System;
using Sustainsys.Saml2;

internal class ConsoleLogger : ILoggerAdapter
{
    public void WriteInformation(string message) => Console.WriteLine("INFO " + message);

    public void WriteError(string message, Exception ex) => Console.WriteLine("ERROR " + message + " " + ex);

    public void WriteVerbose(string message) => Console.WriteLine("VERBOSE " + message);
}
