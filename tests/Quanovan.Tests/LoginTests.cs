/*
 * Checks the two ways of getting a bearer token by presenting each token to
 * api/Profile/GetProfile: api/Login/Authenticate for the API credentials, and
 * api/Authenticator/Login for a user account. The second test starts a second TestApp whose
 * settings replace the API password and both signing keys. It expects tokens from the fixture to
 * be refused there while that instance's own tokens pass. The last test calls the Token class
 * against the real address of the running server instead of going through the in-process client.
 */
using Quanovan.Classes.Authenticator;
using Quanovan.Classes.Middleware;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace Quanovan.Tests
{
    public class LoginTests : IClassFixture<TestApp>
    {
        private readonly TestApp App;

        public LoginTests(TestApp app) => App = app;

        [Fact]
        public async Task Authenticate_token_is_accepted_and_bad_credentials_refused()
        {
            // A successful Authenticate answers with the token itself as the plain response body,
            // which is why it is read as a string.
            HttpResponseMessage ok = await App.Client.PostAsJsonAsync("api/Login/Authenticate", new { Username = "<api-username>", Password = "<api-password>" });
            Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
            string token = await ok.Content.ReadAsStringAsync();

            var request = new HttpRequestMessage(HttpMethod.Get, "api/Profile/GetProfile?Username=" + TestApp.Admin);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            Assert.Equal(HttpStatusCode.OK, (await App.Client.SendAsync(request)).StatusCode);
            // Relies on no test in this class calling App.Login, which would put a default bearer
            // header on the shared client and turn this 401 into 200.
            Assert.Equal(HttpStatusCode.Unauthorized, (await App.Client.GetAsync("api/Profile/GetProfile?Username=" + TestApp.Admin)).StatusCode);

            // A body without Password is rejected as malformed (400), while a wrong password is an
            // authentication failure (401).
            Assert.Equal(HttpStatusCode.BadRequest, (await App.Client.PostAsJsonAsync("api/Login/Authenticate", new { Username = "<api-username>" })).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await App.Client.PostAsJsonAsync("api/Login/Authenticate", new { Username = "<api-username>", Password = "otra" })).StatusCode);
        }

        [Fact]
        public async Task Credentials_and_signing_keys_are_read_from_the_settings()
        {
            var credentials = new { Username = "<api-username>", Password = "<api-password>" };
            HttpResponseMessage api = await App.Client.PostAsJsonAsync("api/Login/Authenticate", credentials);
            Login admin = await App.Client.GetFromJsonAsync<Login>("api/Authenticator/Login?Username=admin@localhost&Password=admin");
            var tokens = new List<string> { await api.Content.ReadAsStringAsync(), admin.Token };
            // The overrides give this instance a different API password and different keys for
            // both kinds of token, and `using` disposes it, deleting its own database file, when
            // the test ends.
            using var rotated = new TestApp(new Dictionary<string, string>
            {
                ["Api:Password"] = "rotada",
                ["Jwt:LoginKey"] = "otra-llave-para-los-tokens-del-api-0123456789",
                ["Jwt:AuthenticatorKey"] = "otra-llave-para-los-tokens-de-usuario-0123456789"
            });

            Assert.Equal(HttpStatusCode.Unauthorized, (await rotated.Client.PostAsJsonAsync("api/Login/Authenticate", credentials)).StatusCode);
            HttpResponseMessage ok = await rotated.Client.PostAsJsonAsync("api/Login/Authenticate", new { Username = "<api-username>", Password = "rotada" });
            tokens.Add(await ok.Content.ReadAsStringAsync());
            tokens.Add(await rotated.Login());
            // Zip pairs each token with its expected outcome. The fixture's API token and user
            // token were signed with the old keys and are refused, while the two tokens issued by
            // the rotated instance are accepted.
            foreach (var (token, accepted) in tokens.Zip(new[] { false, false, true, true }))
            {
                var request = new HttpRequestMessage(HttpMethod.Get, "api/Profile/GetProfile?Username=" + TestApp.Admin);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                Assert.Equal(accepted ? HttpStatusCode.OK : HttpStatusCode.Unauthorized, (await rotated.Client.SendAsync(request)).StatusCode);
            }
        }

        [Fact]
        public async Task Token_client_gets_a_fresh_token_from_the_running_program()
        {
            // BaseAddress already ends with a slash, so plain concatenation yields the full URL.
            string endpoint = App.Client.BaseAddress + "api/Login/Authenticate";

            TokenResult result = await Token.GetOrRefreshApiToken("<api-username>", "<api-password>", endpoint);
            Assert.Equal(200, result.Code);
            // On success Message holds the token, so it must read as not yet expired.
            Assert.False(Token.IsTokenExpired(result.Message));

            Assert.Equal(401, (await Token.GetOrRefreshApiToken("<api-username>", "otra", endpoint)).Code);
            // Nothing answers on loopback port 1, so the call cannot connect, and the client
            // reports this as code 500 rather than throwing.
            Assert.Equal(500, (await Token.GetOrRefreshApiToken("<api-username>", "<api-password>", "http://127.0.0.1:1/api/Login/Authenticate")).Code);
            // A string that cannot be read as a token counts as expired.
            Assert.True(Token.IsTokenExpired("no es un token"));
        }
    }
}
