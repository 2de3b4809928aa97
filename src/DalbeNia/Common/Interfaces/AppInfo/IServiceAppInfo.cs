using System;
using System.Net.Http;

namespace DalbeNia.Common.Interfaces.AppInfo
{
    /// <summary>
    /// An app that reaches its services over HTTP.
    /// </summary>
    public interface IServiceAppInfo
    {
        HttpClient HttpClient { get; }

        /// <summary>A plain GET request to uri.</summary>
        HttpRequestMessage GetHttpRequestTo(Uri uri);
    }
}
