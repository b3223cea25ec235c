/*
 * Checks the api/Authenticator endpoints over HTTP against the shared TestApp. Password login must
 * return a token and store it on the user, while a wrong password or a user without chat access
 * gets 401 with a message. Malformed Google or Facebook credentials must be refused without
 * changing any stored token.
 */
using Quanovan.Classes.Authenticator;
using Quanovan.Models;
using System.Net;
using System.Net.Http.Json;

namespace Quanovan.Tests
{
    public class AuthenticatorTests : IClassFixture<TestApp>
    {
        private readonly TestApp App;

        public AuthenticatorTests(TestApp app) => App = app;

        [Fact]
        public async Task Login_returns_and_stores_the_token_only_for_users_with_chat_access()
        {
            HttpResponseMessage ok = await App.Client.GetAsync("api/Authenticator/Login?Username=admin@localhost&Password=admin");
            Login login = await ok.Content.ReadFromJsonAsync<Login>();
            Assert.Equal(TestApp.Admin, login.Username);
            // The token in the response must be the one saved on the user row.
            Assert.Equal(login.Token, App.Db().T_Users.Single(u => u.Username == TestApp.Admin).Token);

            HttpResponseMessage wrong = await App.Client.GetAsync("api/Authenticator/Login?Username=admin@localhost&Password=otra");
            Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
            Assert.Equal("Credenciales invalidas", await wrong.Content.ReadAsStringAsync());

            ChatbotContext db = App.Db();
            // A user with a valid password but no chat access rows, so the 401 comes only from the
            // missing access.
            db.T_Users.Add(new T_Users { Username = "sinacceso@localhost", Password = "clave" });
            db.SaveChanges();
            HttpResponseMessage noAccess = await App.Client.GetAsync("api/Authenticator/Login?Username=sinacceso@localhost&Password=clave");
            Assert.Equal(HttpStatusCode.Unauthorized, noAccess.StatusCode);
            Assert.Equal("No cuentas con acceso a ningun chat bot", await noAccess.Content.ReadAsStringAsync());
            // No token is stored when login is refused.
            Assert.Null(App.Db().T_Users.Single(u => u.Username == "sinacceso@localhost").Token);
        }

        [Fact]
        public async Task Google_and_Facebook_refuse_an_invalid_credential()
        {
            // Snapshot of every user's token, compared afterwards to show the refused sign-ins
            // wrote nothing.
            string[] tokens = App.Db().T_Users.Select(u => u.Token).ToArray();

            HttpResponseMessage google = await App.Client.PostAsJsonAsync("api/Authenticator/Google", new GoogleSignInData { credential = "no-es-un-jwt" });
            HttpResponseMessage facebook = await App.Client.PostAsJsonAsync("api/Authenticator/Facebook", new FacebookSignInData { AccessToken = "no-es-un-token" });

            Assert.Equal(HttpStatusCode.Unauthorized, google.StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, facebook.StatusCode);
            Assert.Equal(tokens, App.Db().T_Users.Select(u => u.Token).ToArray());
        }
    }
}
