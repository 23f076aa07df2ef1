/*
 * Holds the outcome of a device-service call as read-only values, set once through one of two
 * constructors.
 */
namespace Brimerel.Agent.Service.Contracts.DeviceCommunication
{
    /// <summary>The outcome of a call to a device service.</summary>
    public class DeviceServerResult
    {
        public DeviceServerResult(bool result, int statusCode, string errorMessage, string message)
        {
            IsSuccess = result;
            StatusCode = statusCode;
            ErrorMessage = errorMessage;
            Message = message;
        }

        /// <summary>
        /// This overload leaves ErrorMessage null: (false, 404, "missing") gives IsSuccess false,
        /// StatusCode 404, Message "missing" and ErrorMessage null.
        /// </summary>
        public DeviceServerResult(bool isSuccess, int statusCode, string message)
        {
            IsSuccess = isSuccess;
            StatusCode = statusCode;
            Message = message;
        }

        public bool IsSuccess { get; }
        public int StatusCode { get; }
        public string ErrorMessage { get; }
        public string Message { get; }
    }
}
