using System.Net;
using Newtonsoft.Json;

namespace DalbeNia.Common.Models
{
    /// <summary>
    /// The answer of a REST call: its status, its parsed result and the instruction the server may
    /// attach to it.
    /// </summary>
    public interface IRestResponse<T>
    {
        /// <summary>Whether the status is in the 2xx range.</summary>
        bool IsSuccessStatusCode { get; }

        /// <summary>The parsed body, or the default when there was none.</summary>
        T Result { get; }
    }

    /// <summary>
    /// A resolved REST call. The server's instruction (such as "RS" reset or "UT" update conflict)
    /// comes in the response header <see cref="ActionRequiredHeader"/>.
    /// </summary>
    public class RestResponse<T> : IRestResponse<T>
    {
        /// <summary>The header that carries the server's instruction.</summary>
        public const string ActionRequiredHeader = "X-Action-Required";

        /// <summary>An empty answer that counts as failed.</summary>
        public static RestResponse<T> BlankResponse => new RestResponse<T>() { Status = 0, Message = "NG" };

        public HttpStatusCode Status { get; set; }

        /// <summary>The reason phrase, or a local note such as "NG" when no call was made.</summary>
        public string Message { get; set; }

        public T Result { get; set; }

        public bool IsSuccessStatusCode => (int)Status >= 200 && (int)Status <= 299;

        /// <summary>The server's instruction, or null.</summary>
        public string ActionRequiredCode { get; set; }
    }
}
