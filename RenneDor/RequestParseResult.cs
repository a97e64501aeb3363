namespace RenneDor
{
    /// <summary>
    /// Values that represent request parse results.
    /// </summary>
    internal enum RequestParseResult
    {
        /// <summary>
        /// Success.
        /// </summary>
        Success,

        /// <summary>
        /// URL is Not Valid.
        /// </summary>
        URLNotValid,

        /// <summary>
        /// Method not allowed.
        /// </summary>
        MethodNotAllowed,

        /// <summary>
        /// Bad request.
        /// </summary>
        BadRequest,

        /// <summary>
        /// Unknown error.
        /// </summary>
        UnknownError
    }
}
