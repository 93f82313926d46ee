/*
 * Holds the outcome of a cloud call: a success flag, an error code and message, a result, extra
 * data and the raw JSON text. Code in the same assembly fills it through the internal setters,
 * while outside callers can only read it.
 */
using HomeSeerShared;

namespace TuyaSmart.Cloud.Model
{
    public class ResponseMessage
    {
        /// <summary>
        /// Defaults to false, so a message built by the constructor counts as failed until
        /// SetSuccess(true) is called.
        /// </summary>
        private bool isSuccess;
        private string errorCode;
        private string errorMsg;
        private object result;
        private object additionalData;
        private string rawJson;

        public static ResponseMessage GetErrorResponse(string errorCode, string errorMessage)
        {
            // Builds a failed response with no JSON behind it, so GetRawJson on it returns null
            // and only the error code and message are set.
            return new ResponseMessage(null)
                {errorCode = errorCode, errorMsg = errorMessage, isSuccess = false};
        }

        internal ResponseMessage(string rawJson)
        {
            this.rawJson = rawJson;
        }

        internal void SetSuccess(bool value)
        {
            this.isSuccess = value;
        }

        public bool IsSuccessful()
        {
            return isSuccess;
        }

        internal void SetErrorCode(string value)
        {
            this.errorCode = value;
        }

        public string GetErrorCode()
        {
            return errorCode;
        }

        internal void SetErrorMsg(string value)
        {
            this.errorMsg = value;
        }

        public string GetErrorMsg()
        {
            return errorMsg;
        }

        internal void SetResult(object value)
        {
            this.result = value;
        }

        public object GetResult()
        {
            return result;
        }

        internal void SetAdditionalData(object additionalData)
        {
            this.additionalData = additionalData;
        }

        public object GetAdditionalData()
        {
            return additionalData;
        }

        public string GetRawJson()
        {
            return rawJson;
        }

        public override string ToString()
        {
            return new ToStringBuilder<ResponseMessage>(this).ToString();
        }
    }
}
