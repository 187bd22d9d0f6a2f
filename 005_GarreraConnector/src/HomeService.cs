/*
 * Logs in to Bocas over HTTP and then creates a conversation object carrying the token that login
 * returned. LoginAsync keeps the token in this instance, and StartConversation hands it, with the
 * base URI, to the conversation factory. Login must therefore succeed on the same instance first;
 * before that the factory receives a null token.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Garrera.Connector.Conversation;
using Garrera.Connector.Services;

namespace Garrera.Connector
{
    /// <summary>
    /// Bocas' front door: logs in with the agent's account and opens the conversation with the
    /// token it gets.
    /// </summary>
    internal class HomeService
    {
        private const string LoginServiceName = "api/gate/login";

        /// <summary>
        /// Used as a plain prefix: the login path is appended with no separator, so the value needs
        /// a trailing slash.
        /// </summary>
        private readonly string _uri;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ProxyTalksToBocas.Factory _conversationFactory;
        private string _authenticationToken;

        public delegate HomeService Factory(string uri, IAdministratieLocks administratieLocks);

        public HomeService(string uri, IAdministratieLocks administratieLocks, IHttpClientFactory httpClientFactory, ProxyTalksToBocas.Factory conversationFactory)
        {
            _uri = uri;
            _httpClientFactory = httpClientFactory;
            _conversationFactory = conversationFactory;
        }

        /// <summary>
        /// Throws BocasLoginFailedException when Bocas cannot be reached or refuses the account.
        /// </summary>
        public async Task LoginAsync(string user, string password, CancellationToken cancellationToken)
        {
            HttpResponseMessage response;
            try
            {
                var client = _httpClientFactory.CreateClient();
                // Only HttpRequestException is wrapped; a cancelled token surfaces as an
                // OperationCanceledException unchanged.
                response = await client.PostAsJsonAsync(_uri + LoginServiceName, new { UserName = user, Password = password }, cancellationToken);
            }
            catch (HttpRequestException ex)
            {
                throw new BocasLoginFailedException($"Login at {_uri} failed: {ex.Message}", ex);
            }

            if (!response.IsSuccessStatusCode)
            {
                // The status is written as its number, e.g. 401, followed by the server's reason
                // phrase.
                throw new BocasLoginFailedException($"Login at {_uri} refused: {(int)response.StatusCode} {response.ReasonPhrase}");
            }

            var reply = await response.Content.ReadFromJsonAsync<LoginReply>(cancellationToken);
            // A null reply and an empty token both count as failure. The token is stored only
            // after this check, so a failed login keeps any token from an earlier successful one.
            if (string.IsNullOrEmpty(reply?.Token))
            {
                throw new BocasLoginFailedException($"Login at {_uri} gave no token");
            }
            _authenticationToken = reply.Token;
        }

        public ProxyTalksToBocas StartConversation(CancellationToken cancellationToken, OperationalContext operationalContext)
        {
            return _conversationFactory(_uri, cancellationToken, _authenticationToken);
        }

        private class LoginReply
        {
            public string Token { get; set; }
        }
    }
}
