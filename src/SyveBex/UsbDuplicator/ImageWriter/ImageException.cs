using System;

namespace SyveBex.UsbDuplicator.ImageWriter
{
    /// <summary>
    /// Not an IOException, so that the writer's IOException catches let it pass.
    /// </summary>
    internal sealed class ImageException : Exception
    {
        internal ExceptionSource ExceptionSource { get; private set; }

        internal ImageException(ExceptionSource exceptionSource, string message, Exception innerException)
            : base(message, innerException)
        {
            this.ExceptionSource = exceptionSource;
        }
    }
}
