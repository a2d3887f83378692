/*
 * Enumerates four error categories the command-line tool can classify.
 */
using CommandLine;
using geplus5;

namespace GenEditsCLI
{
    public enum ErrorType
    {
        EditEngine,
        EditEngineInvalidCodeError,
        ExceptionError,
        FileAccessError,
    }

}
