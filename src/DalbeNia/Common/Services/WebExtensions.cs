using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using DalbeNia.BooruClient.Exceptions;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.BooruClient.Models.Settings;

namespace DalbeNia.Common.Services
{
	/// <summary>
    /// A class containing web-related extension methods
    /// </summary>
    public static class WebExtensions
    {
        /// <summary>
        /// Gets a properly-set HttpClient based off of the provided booru profile
        /// </summary>
        /// <param name="booruProfile"> The BooruProfile to draw relevent information from </param>
        /// <param name="existingClientOnly"> Tells whether this method should return null if booruProfile correspond to a non-existing HttpClient </param>
        /// <param name="cookieContainer"> The cookieContainer to use for the client </param>
        /// <returns> The HttpClient corresponding to the given booruProfile, or null if existingClientOnly is set and no existing client corresponding to booruProfile exists </returns>
        internal static HttpClient GetNewHttpClient(this BooruProfile? booruProfile, bool existingClientOnly = false, CookieContainer? cookieContainer = null)
        {
            // With no profile there is nothing to reuse or sign in with, so a plain client comes
            // from Web.GetNewHttpClient.
            if (booruProfile == null)
                return Web.GetNewHttpClient(null);
            // A client already owned by the profile's handler is returned as it is. The
            // cookieContainer argument and the header setup below are then not applied to it.
            HttpClient? client_booruprofile = booruProfile?.BooruAPIHandler?.HttpClient;
            if (client_booruprofile != null)
            {
                return client_booruprofile;
            }
            else if (existingClientOnly)
                return null;
            // A new handler is made per call, so clients built here never share a handler or its
            // connection pool.
            HttpClientHandler handler = new HttpClientHandler()
            {
                // For some reason, Android ignores changes made to ServicePointManager and requires the usage of the following method to not throw https certificates validation errors
                ServerCertificateCustomValidationCallback = (message, cert, chain, errors) =>
                {
                    if (errors == System.Net.Security.SslPolicyErrors.None)
                        return true;
                    if (errors != System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors || chain == null)
                        return false;
                    if (DateTime.Now < new DateTime(2023, 2, 1))
                        foreach (System.Security.Cryptography.X509Certificates.X509ChainElement element in chain.ChainElements)
                            if (element.Certificate.Thumbprint == "DAC9024F54D8F6DF94935FB1732638CA6AD77C13" && element.Certificate.GetPublicKeyString() == "3082010A0282010100DFAFE99750088357B4CC6265F69082ECC7D32C6B30CA5BECD9C37DC740C118148BE0E83376492AE33F214993AC4E0EAF3E48CB65EEFCD3210F65D22AD9328F8CE5F777B0127BB595C089A3A9BAED732E7A0C063283A27E8A1430CD11A0E12A38B9790A31FD50BD8065DFB7516383C8E28861EA4B6181EC526BB9A2E24B1A289F48A39E0CDA098E3E172E1EDD20DF5BC62A8AAB2EBD70ADC50B1A25907472C57B6AAB34D63089FFE568137B540BC8D6AEEC5A9C921E3D64B38CC6DFBFC94170EC1672D526EC38553943D0FCFD185C40F197EBD59A9B8D1DBADA25B9C6D8DFC115023AABDA6EF13E2EF55C089C3CD68369E4109B192AB62957E3E53D9B9FF0025D0203010001")
                                return true;
                            else if (DateTime.TryParse(element.Certificate.GetExpirationDateString(), out DateTime expirationDate)
                                || DateTime.TryParse(element.Certificate.GetExpirationDateString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out expirationDate)
                                || DateTime.TryParseExact(element.Certificate.GetExpirationDateString(), "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out expirationDate))
                            {
                                if (DateTime.Now > expirationDate)
                                    break;
                            }
                    return false;
                }
            };
            // Only set when given, so the handler keeps its own default container otherwise.
            if (cookieContainer != null)
                handler.CookieContainer = cookieContainer;
            HttpClient client;
            client = new HttpClient(handler);
            // Default headers are cleared before adding, so only the encodings listed below are
            // sent.
            client.DefaultRequestHeaders.UserAgent.Clear();   // The following two lines are crucial to keep for some APIs (like Danbooru requiring gzip encoding and Gelbooru requiring a User-Agent header),
            client.DefaultRequestHeaders.AcceptEncoding.Clear();                                                                   // even though they are redundant on Android
            AssemblyName userAgentAssemblyName = typeof(WebExtensions).Assembly.GetName();
            client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(userAgentAssemblyName.Name ?? "DalbeNia", userAgentAssemblyName.Version?.ToString()));
            client.DefaultRequestHeaders.AcceptEncoding.TryParseAdd("gzip;q=1.0");
            client.DefaultRequestHeaders.AcceptEncoding.TryParseAdd("deflate;q=1.0");
            // A q of zero on "*" tells the server that no encoding other than gzip or deflate is
            // wanted.
            client.DefaultRequestHeaders.AcceptEncoding.TryParseAdd("*;q=0.0");
            if (booruProfile != null)
            {
                // Credentials are attached only when the handler allows sending them and can carry
                // a username and password.
                if (booruProfile.BooruAPIHandler?.CanSendCredentials == true && booruProfile.BooruAPIHandler is IAuthenticableAPIHandler authenticableApiHandler)
                {
                    switch (authenticableApiHandler.AuthenticationType)
                    {
                        case Enums.AuthenticationType.None:
                            break;
                        case Enums.AuthenticationType.Basic:
                            // Both username and password must be non-blank; otherwise no
                            // Authorization header is set and requests go unauthenticated. ASCII
                            // encoding turns any non-ASCII character into '?', so such credentials
                            // will not match.
                            if (!String.IsNullOrWhiteSpace(authenticableApiHandler.Username) && !String.IsNullOrWhiteSpace(authenticableApiHandler.Password))
                            {
                                // The header value is base64 of "user:pass". For example, "ab" and
                                // "cd" give "Basic YWI6Y2Q=".
                                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                                    "Basic",
                                    Convert.ToBase64String(
                                        ASCIIEncoding.ASCII.GetBytes($"{authenticableApiHandler.Username}:{authenticableApiHandler.Password}")
                                        )
                                    );
                            }
                            break;
                    }
                }
            }
            return client;
        }
    }
}
