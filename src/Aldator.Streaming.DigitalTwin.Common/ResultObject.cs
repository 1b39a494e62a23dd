namespace Aldator.Streaming.DigitalTwin.Common
{
    /// <summary>
    /// Models a command invocation result.
    /// </summary>
    public class ResultObject
    {
        /// <summary>
        /// The command invocation result
        /// </summary>
        public bool Result { get; set; }

        /// <summary>
        /// The Command Invocation Message. 
        /// </summary>
        public string? Message { get; set; }

        /// <summary>
        /// The Command Invocation Exit Code.
        /// </summary>
        public int ReturnCode { get; set; }

        /// <summary>
        /// Create a result object that indicate a failure.
        /// </summary>
        /// <param name="errorMessage">The error message</param>
        /// <param name="returnCode">The operation return code.</param>
        /// <returns>The result object that indicates failure.</returns>
        public static ResultObject CreateErrorResult(string errorMessage, int returnCode= 0)
        {
            // returnCode defaults to 0, so an error result can still carry exit code 0. Check
            // IsFailure rather than the code.
            return new ResultObject
            {
                Result = false,
                Message = errorMessage,
                ReturnCode = returnCode
            };
        }

        /// <summary>
        /// Create a ResultObject that indicates success.
        /// </summary>
        /// <param name="message">The result message.</param>
        /// <param name="returnCode">The operation return code.</param>
        /// <returns>The result object that indicates success.</returns>
        public static ResultObject CreateHappyResult(string? message=null, int returnCode= 0)
        {
            // Message may be null when there is no output to report.
            return new ResultObject
            {
                Result = true,
                Message = message,
                ReturnCode = returnCode
            };
        }

        /// <summary>
        /// Indicates if the operation is a success.
        /// </summary>
        public bool IsSuccess => this.Result;

        /// <summary>
        /// Indicate if the result is not successful.
        /// </summary>
        public bool IsFailure => !this.Result;
    }
}
