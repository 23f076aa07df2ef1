// Stand-in for the Adapt platform's shared model library (Brimerel.Adapt); see README.md.
using System;
using Newtonsoft.Json;

namespace Brimerel.Adapt.BaseModel
{
    /// <summary>The outcome of a call: the result on success, else the error (and the HTTP reason, or the exception).</summary>
    public class BaseResult<T>
    {
        public bool IsSuccess { get; set; }
        public T Result { get; set; }
        public string Error { get; set; }
        public string ErrorDetail { get; set; }
        public string ReasonPhrase { get; set; }

        [JsonIgnore]
        public Exception Exception { get; set; }
    }
}
