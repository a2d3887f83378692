namespace GenEditsCLI
{
    /// <summary>
    /// One error met while writing a report: its category, where it happened and its message.
    /// </summary>
    public class ErrorObject
    {
        public ErrorType errorType;
        public string procName;
        public string methodName;
        public string errorMessage;

        public ErrorObject(ErrorType type, string procName, string methodName, string message)
        {
            errorType = type;
            this.procName = procName;
            this.methodName = methodName;
            errorMessage = message;
        }
    }
}
