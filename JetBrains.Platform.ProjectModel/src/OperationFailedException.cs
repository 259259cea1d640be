using System;

namespace JetBrains.ProjectModel
{
    /// <summary>
    /// Эксепшн, который выбрасывается когда ReSharper не может завершить
    /// операцию.  Exceptions which is thrown when ReSharper cannot accomplish operation.
    /// </summary>
    public class OperationFailedException : ApplicationException
    {
        /// <summary>
        /// Thrown when an operation cannot be completed; the message is meant for display.
        /// </summary>
        public OperationFailedException(string message) : base(message)
        {
        }

        /// <summary>
        /// Keeps the underlying failure as the inner exception.
        /// </summary>
        public OperationFailedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
