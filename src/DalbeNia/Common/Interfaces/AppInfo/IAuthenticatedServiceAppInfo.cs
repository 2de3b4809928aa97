using System;
using System.Net.Http;
using DalbeNia.Common.Enums;

namespace DalbeNia.Common.Interfaces.AppInfo
{
    /// <summary>
    /// An app that calls its backend with the tokens of its sign-in session.
    /// </summary>
    public interface IAuthenticatedServiceAppInfo : IServiceAppInfo
    {
        /// <summary>The API root, without a trailing separator.</summary>
        string ApiUrl { get; }

        /// <summary>How the app is signed in; None when it is not.</summary>
        AuthenticationType AuthenticationTypeSet { get; }

        /// <summary>Rebuilds the user agent after the signed-in user changed.</summary>
        void RefreshUserAgent();

        /// <summary>A GET request carrying the token of the given kind.</summary>
        HttpRequestMessage GetAuthenticatedHttpRequestTo(Uri uri, JwtTokenKind tokenKind);

        /// <summary>A POST request with body as JSON, carrying the token of the given kind.</summary>
        HttpRequestMessage PostAuthenticatedHttpRequestTo(Uri uri, object body, JwtTokenKind tokenKind);
    }
}
