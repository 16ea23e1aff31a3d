/*
 * Outcome objects that carry a status, a message and an optional exception, created through static
 * factory methods. IsError, IsSuccess and IsSuccessWithWarning each compare the single Status
 * field, so an instance reports one status at a time. DataResult<T> adds a payload and re-declares
 * the factories with new, so they return the typed result while following the same status rules.
 */
namespace Elrafen.Common.Models
{
    public class BaseResult
    {
        protected bool Success { get; set; }
        protected BusinessResultStatus Status { get; set; }
        public System.Exception Exception { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Protected, so outside code gets BaseResult instances from the factories. An instance
        /// made without setting Status reports success, because Success is the enum's first member
        /// and therefore its zero value.
        /// </summary>
        protected BaseResult()
        {
        }
        public bool IsError
        {
            get { return Status == BusinessResultStatus.Error; }
        }

        public bool IsSuccess
        {
            get { return Status == BusinessResultStatus.Success; }
        }

        public bool IsSuccessWithWarning
        {
            get { return Status == BusinessResultStatus.SuccessWithWarning; }
        }
        /// <summary>
        /// The message is taken from the exception, so e must not be null.
        /// </summary>
        public static BaseResult GetNewError(System.Exception e)
        {
            return new BaseResult() { Status = BusinessResultStatus.Error, Message = e.Message, Exception = e };
        }

        /// <summary>
        /// The exception is optional; SendLog passes RestSharp's ErrorException, which can be null.
        /// </summary>
        public static BaseResult GetNewError(string message, System.Exception e = null)
        {
            return new BaseResult() { Status = BusinessResultStatus.Error, Message = message, Exception = e };
        }

        public static BaseResult GetNewSuccess(string message = "")
        {
            return new BaseResult() { Status = BusinessResultStatus.Success, Message = message };
        }

        public static BaseResult GetNewSuccessWithWarning(string message)
        {
            return new BaseResult() { Status = BusinessResultStatus.SuccessWithWarning, Message = message };
        }

        protected enum BusinessResultStatus
        {
            Success,
            Error,
            SuccessWithWarning
        }
    }
    /// <summary>
    /// Serves only as a container, so the typed result is referred to as
    /// ApiDataResult.DataResult&lt;T&gt;.
    /// </summary>
    public class ApiDataResult
    {
        public ApiDataResult()
        {

        }
        public class DataResult<T> : BaseResult
        {
            protected T _data;
            /// <summary>
            /// Public, unlike the base constructor. A DataResult&lt;T&gt; created directly keeps
            /// the default Status, so it reports IsSuccess with a default Result.
            /// </summary>
            public DataResult()
            {
            }
            public T Result { get { return _data; } }
            /// <summary>
            /// Its T parameter makes this a new overload rather than a hidden base method; the
            /// message defaults to "Success".
            /// </summary>
            public static DataResult<T> GetNewSuccess(T data, string message = "Success")
            {
                return new DataResult<T>() { Status = BusinessResultStatus.Success, _data = data, Message = message };
            }
            /// <summary>
            /// Hides the base factory so the call returns DataResult&lt;T&gt;; Result stays
            /// default(T).
            /// </summary>
            public static new DataResult<T> GetNewSuccess(string message)
            {
                return new DataResult<T>() { Status = BusinessResultStatus.Success, Message = message };
            }
            public static new DataResult<T> GetNewError(System.Exception e)
            {
                return new DataResult<T>() { Status = BusinessResultStatus.Error, Message = e.Message, Exception = e };
            }

            public static new DataResult<T> GetNewError(string message, System.Exception e = null)
            {
                return new DataResult<T>() { Status = BusinessResultStatus.Error, Message = message, Exception = e };
            }
            /// <summary>
            /// Lets an error carry a payload, so Result returns data even while IsError is true.
            /// </summary>
            public static DataResult<T> GetNewError(T data, string message, System.Exception e = null)
            {
                return new DataResult<T>() { Status = BusinessResultStatus.Error, Message = message, Exception = e, _data = data };
            }
            public static new DataResult<T> GetNewSuccessWithWarning(string message)
            {
                return new DataResult<T>() { Status = BusinessResultStatus.SuccessWithWarning, Message = message };
            }

            /// <summary>
            /// Takes the message first and the data second, the reverse of GetNewSuccess(T,
            /// string).
            /// </summary>
            public static DataResult<T> GetNewSuccessWithWarning(string message, T data)
            {
                return new DataResult<T>() { Status = BusinessResultStatus.SuccessWithWarning, Message = message, _data = data };
            }
        }
    }
}
