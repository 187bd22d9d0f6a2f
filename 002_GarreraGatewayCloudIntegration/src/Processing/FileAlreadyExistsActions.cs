/*
 * Lists the choices for when a file already exists at the target location, and declares an
 * exception type for that case.
 */
using System;

namespace Garrera.Gateway.CloudIntegration.Processing
{
    public enum FileAlreadyExistsActions
    {
        Overwrite,
        Ignore,
        CreateNew,
        ReturnErrorOccurered
    }
}

namespace Garrera.Gateway.CloudIntegration.Processing.Exceptions
{
    public class FileAlreadyExistsOnTargetLocationException : Exception
    {
        public FileAlreadyExistsOnTargetLocationException(string message) : base(message) { }
    }
}
