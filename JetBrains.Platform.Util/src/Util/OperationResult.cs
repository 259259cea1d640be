namespace JetBrains.Util
{
    /// <summary>
    /// Simple statemachine for operation results
    /// </summary>
    public class OperationResult
    {
        /// <summary>
        /// Success always carries an empty message; Fail carries whatever reason is passed, null
        /// included.
        /// </summary>
        private readonly OperationResultType myType;
        private readonly string myMessage;

        /// <summary>
        /// Constructor
        /// </summary>
        public OperationResult(OperationResultType type, string message)
        {
            myType = type;
            myMessage = message;
        }

        /// <summary>
        /// Returns success operation result
        /// </summary>
        public static OperationResult Success()
        {
            // The message is empty rather than null, so callers may read Message without a null
            // check.
            return new OperationResult(OperationResultType.Success, "");
        }

        /// <summary>
        /// Returns fail operation result
        /// </summary>
        public static OperationResult Fail(string failReason)
        {
            return new OperationResult(OperationResultType.Fail, failReason);
        }

        /// <summary>
        /// Returns result type
        /// </summary>
        public OperationResultType Type
        {
            get { return myType; }
        }

        /// <summary>
        /// Returns result message
        /// </summary>
        public string Message
        {
            get { return myMessage; }
        }
    }
}
