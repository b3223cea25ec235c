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
            HttpResponseMessage ok = await App.Client.PostAsJsonAsync("api/Login/Authenticate", new { Username = "<api-username>", Password = "<api-password>" });
            Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
            string token = await ok.Content.ReadAsStringAsync();

            var request = new HttpRequestMessage(HttpMethod.Get, "api/Profile/GetProfile?Username=" + TestApp.Admin);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            Assert.Equal(HttpStatusCode.OK, (await App.Client.SendAsync(request)).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await App.Client.GetAsync("api/Profile/GetProfile?Username=" + TestApp.Admin)).StatusCode);

            Assert.Equal(HttpStatusCode.BadRequest, (await App.Client.PostAsJsonAsync("api/Login/Authenticate", new { Username = "<api-username>" })).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await App.Client.PostAsJsonAsync("api/Login/Authenticate", new { Username = "<api-username>", Password = "otra" })).StatusCode);
        }

        [Fact]
        public async Task Token_client_gets_a_fresh_token_from_the_running_program()
        {
            string endpoint = App.Client.BaseAddress + "api/Login/Authenticate";

            TokenResult result = await Token.GetOrRefreshApiToken("<api-username>", "<api-password>", endpoint);
            Assert.Equal(200, result.Code);
            Assert.False(Token.IsTokenExpired(result.Message));

            Assert.Equal(401, (await Token.GetOrRefreshApiToken("<api-username>", "otra", endpoint)).Code);
            Assert.Equal(500, (await Token.GetOrRefreshApiToken("<api-username>", "<api-password>", "http://127.0.0.1:1/api/Login/Authenticate")).Code);
            Assert.True(Token.IsTokenExpired("no es un token"));
        }
    }
}
