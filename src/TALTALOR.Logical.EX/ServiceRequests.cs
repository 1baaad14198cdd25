namespace TALTALOR.Logical.EX
{
    using TALTALOR.Common.Logging;
    using Cimetrix.CimControlFramework.Common.Commands;
    using Cimetrix.CimControlFramework.Notifications;
    using Cimetrix.Value;

    /// <summary>
    /// Parameters of the requests that the exchange services take, and their responses.
    /// </summary>
    internal static class ServiceRequests
    {
        /// <summary>
        /// The text of the request's parameter, or the default value when the request has none.
        /// </summary>
        internal static string GetText(this Request request, string key, string defaultValue = null)
        {
            return request.Parameters.TryGetValue(key, out CxValue value) ? (string)value.GetValue() : defaultValue;
        }

        /// <summary>
        /// The response to a request that lacks a parameter that it needs.
        /// </summary>
        internal static Response Unhandled(this Request request, string source, string errorMsg)
        {
            Log.Write(LogCategory.Error, source, errorMsg);
            return new Response(request, ResponseCode.Unhandled, errorMsg);
        }

        /// <summary>
        /// The response with the result of the command that the request ran.
        /// </summary>
        internal static Response Answer(this Request request, string source, ICommandResult result)
        {
            if (result.Succeeded)
                return new Response(request, ResponseCode.Succeeded, string.Empty);
            Log.Write(LogCategory.Error, source, result.ErrorCode);
            return new Response(request, ResponseCode.Failed, result.ErrorCode);
        }
    }
}
