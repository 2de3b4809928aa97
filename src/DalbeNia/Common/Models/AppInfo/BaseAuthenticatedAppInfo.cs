using System;
using System.Net.Http;
using System.Net.Http.Headers;
using DalbeNia.Common.Enums;
using DalbeNia.Common.Interfaces.AppInfo;
using DalbeNia.Common.Services;

namespace DalbeNia.Common.Models.AppInfo
{
    /// <summary>
    /// An app that signs its backend calls with the tokens of its sign-in session.
    /// </summary>
    public abstract class BaseAuthenticatedAppInfo : BaseServiceAppInfo, IAuthenticatedServiceAppInfo
    {
        private volatile Func<JwtTokenKind, string> _tokenSource;

        /// <summary>Jwt while a session gives an access token, else None.</summary>
        public AuthenticationType AuthenticationTypeSet => string.IsNullOrEmpty(_tokenSource?.Invoke(JwtTokenKind.AccessToken)) ? AuthenticationType.None : AuthenticationType.Jwt;

        /// <summary>Sets where tokens come from (the sign-in session); null signs out.</summary>
        internal void SetTokenSource(Func<JwtTokenKind, string> tokenSource) => _tokenSource = tokenSource;

        /// <summary>A GET request with the token of the given kind as bearer.</summary>
        public HttpRequestMessage GetAuthenticatedHttpRequestTo(Uri uri, JwtTokenKind tokenKind) => Authenticate(GetHttpRequestTo(uri), tokenKind);

        /// <summary>A POST request with body as JSON and the token of the given kind as bearer.</summary>
        public HttpRequestMessage PostAuthenticatedHttpRequestTo(Uri uri, object body, JwtTokenKind tokenKind) => Authenticate(PostHttpRequestTo(uri, body), tokenKind);

        private HttpRequestMessage Authenticate(HttpRequestMessage request, JwtTokenKind tokenKind)
        {
            var token = _tokenSource?.Invoke(tokenKind);
            // Without a token the request goes unsigned and the server answers 401.
            if (!string.IsNullOrEmpty(token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return request;
        }
    }
}
