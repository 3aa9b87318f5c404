/*
 * Uploads a user's profile photo to Microsoft 365 through Microsoft Graph, using app-only
 * client-credential authentication. UpdatePhotoAsync first calls TestClientCredentialsAsync, which
 * gets a token through MSAL and sends a GET to the Graph users endpoint to prove that the app can
 * sign in and read users. That method either returns true or throws. Only after that does
 * UpdatePhotoAsync build a GraphServiceClient from an Azure.Identity secret credential and PUT the
 * photo bytes. Failures are rethrown as plain Exceptions whose messages carry administrator
 * guidance for the recognised error texts. Nothing is kept between calls, and the credentials are
 * passed in each time.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading.Tasks;

using Microsoft.Graph;
using Azure.Core;
using Azure.Identity;
using Microsoft.Identity.Client;
using Microsoft.Graph.Models;
using Azure;
using System.Xml.Schema;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Net;
using System.DirectoryServices.Protocols;

namespace Zennotec.Common
{
    public static class GraphHelper
    {
        /// <summary>
        /// {0} is filled with the tenant ID to form the token authority.
        /// </summary>
        private const string _authorityFormat = "https://login.microsoftonline.com/{0}/v2.0";
        private const string _graphQuery = "https://graph.microsoft.com/v1.0/users";
        /// <summary>
        /// The .default scope asks for the application permissions granted to the app registration,
        /// not for delegated user scopes.
        /// </summary>
        private const string _graphScope = "https://graph.microsoft.com/.default";

        public static async Task UpdatePhotoAsync(string tenantId, string clientId, string clientSecret, string userId, byte[] photoData)
        {
            string[] scopes = new string[] { _graphScope };

            try
            {
                var success = TestClientCredentialsAsync(tenantId, clientId, clientSecret);

                // The test returns true or throws, so the upload runs only when the credentials
                // and permissions check out.
                if (await success)
                {
                    GraphServiceClient graphClient = GetAuthenticatedClient(tenantId, clientId, clientSecret, scopes);
                    using (var stream = new MemoryStream(photoData))
                    {
                        // The user is addressed by the given userId, and the stream stays open
                        // until the PUT completes.
                        await graphClient.Users[userId].Photo.Content.PutAsync(stream);
                    }
                }
            }
            catch (Exception ex)
            {
                var errorMessage = "The Zennotec M365 Connection app was unable to upload a photo to this user’s Microsoft 365 account.<br /><br />";

                // This Graph message is turned into guidance about a username that has no matching
                // account. All other errors keep their text, with the common prefix added.
                if (ex.Message.Contains("Accessing identity not a consumer"))
                {
                    throw new Exception(errorMessage + "The Zennotec M365 Connection App was unable to locate a user account " + userId + " in the Azure Active Directory with the specified username. This username value is usually defined in the local Active Directory as the User Principal Name and is usually configured to match the email address of the Azure Active Directory user. Confirm that the user’s local UPN name matches an Azure Active Directory user.");
                }

                throw new Exception(errorMessage + ex.Message);
            }
        }
        public static async Task<bool> TestClientCredentialsAsync(string tenantId, string clientId, string clientSecret)
        {
            string[] scopes = new string[] { _graphScope };

            try
            {
                // A new confidential client is built on every call, so each test requests a fresh
                // token. Passing true to WithAuthority validates the authority URL.
                var clientApp = ConfidentialClientApplicationBuilder.Create(clientId)
                    .WithAuthority(string.Format(_authorityFormat, tenantId), true)
                    .WithClientSecret(clientSecret)
                    .Build();

                var authResult = await clientApp.AcquireTokenForClient(scopes).ExecuteAsync();

                // Listing users works as a probe: a success status means that both the token and
                // the directory read permission work.
                var request = new HttpRequestMessage(HttpMethod.Get, _graphQuery);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authResult.AccessToken);

                var client = new HttpClient();
                var response = await client.SendAsync(request);

                if (response.IsSuccessStatusCode)
                {
                    return true;
                }
                else if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    throw new Exception("Azure is reporting that the Zennotec M365 Connection app is not authorized. Ask the Azure administrator to grant consent in the App Registration section of the Azure service portal.");

                }
                else
                {
                    // Any other failing status is reported only by its status code name.
                    throw new Exception(response.StatusCode.ToString());
                }
            }
            catch (Exception ex)
            {
                // The errors thrown inside the try also land here. They keep their message unless
                // it contains one of the recognised codes, each of which gets its own explanation.
                if(ex.Message.Contains("AADSTS900023"))
                {
                    throw new Exception("The tenant ID is invalid. Please confirm that your M365 tenant ID is correct by looking up your Tenant ID using the Azure service portal.");
                }

                if (ex.Message.Contains("AADSTS700016"))
                {
                    throw new Exception("The application ID is invalid. Please confirm that the Azure application ID is correct by validating the application ID using the Azure service portal (under the App Registration section).");
                }

                if (ex.Message.Contains("AADSTS7000215"))
                {
                    throw new Exception("The client secret is invalid. The client secret value must be recorded at the time it is generated; there is no other way to view the client secret value after it is generated. You may need to delete the client secret and recreate it using the App Registration feature in the Azure service portal (under the App Registration section). Client secrets do expire. If the App has been working and stops, you may need to delete the client secret, recreate it, and update the client secret in the Configuration wizard.");
                }

                throw new Exception(ex.Message);
            }

        }

        /// <summary>
        /// Uses the public Azure cloud authority. The token here comes from Azure.Identity,
        /// separately from the MSAL token used in the test.
        /// </summary>
        private static GraphServiceClient GetAuthenticatedClient(string tenantId, string clientId, string clientSecret, string[] scopes)
        {

            var options = new TokenCredentialOptions
            {
                AuthorityHost = AzureAuthorityHosts.AzurePublicCloud
            };
            var clientCredential = new ClientSecretCredential(tenantId, clientId, clientSecret, options);

            return new GraphServiceClient(clientCredential, scopes);
        }
    }
}
