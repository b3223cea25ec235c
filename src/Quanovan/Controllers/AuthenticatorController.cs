/*
 * Signs users in three ways: by username and password, by a Google ID token, or by a Facebook
 * access token. Each path first resolves the caller to a row in T_Users, then requires at least
 * one row in T_Chats_Access for that user. It then issues the same kind of token: HMAC-SHA256
 * signed, valid for 24 hours, carrying only the username as the Name claim. The token is stored on
 * the user row and returned in a Login object together with the username. Failures at any step end
 * in 401 with a Spanish message, except exceptions the code does not catch.
 */
using Quanovan.Classes.Authenticator;
using Quanovan.Models;
using Google.Apis.Auth;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;

namespace Quanovan.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class AuthenticatorController : ControllerBase
    {
        /// <summary>
        /// Scoped EF context; the user entity loaded in each action stays tracked, which lets
        /// SaveChangesAsync persist the token assigned to it.
        /// </summary>
        private readonly ChatbotContext db;
        /// <summary>
        /// Source of the Jwt:AuthenticatorKey signing key shared by all three actions.
        /// </summary>
        private readonly IConfiguration Configuration;

        public AuthenticatorController(ChatbotContext context, IConfiguration configuration)
        {
            db = context;
            Configuration = configuration;
        }

        [HttpGet("[action]")]
        public async Task<IActionResult> Login([FromQuery] string Username, string Password)
        {
            Login Result = new Login();
            // Both username and password must match exactly; if several rows match, the first one
            // returned is used.
            var Validation = await db.T_Users.Where(u => u.Username == Username && u.Password == Password).FirstOrDefaultAsync();
            if (Validation == null)
            {
                return Unauthorized("Credenciales invalidas");
            }
            // Any single access row is enough; which chat it grants is not checked here.
            var Has_Access = await db.T_Chats_Access.Where(u => u.User_ID == Validation.ID).FirstOrDefaultAsync();  
            if(Has_Access == null)
            {
                return Unauthorized("No cuentas con acceso a ningun chat bot");
            }
            // If the setting is absent, Encoding.UTF8.GetBytes receives null and throws, so the
            // request fails instead of returning a token.
            var key = Configuration["Jwt:AuthenticatorKey"];
            var securityKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key));
            var credentials = new SigningCredentials(securityKey, SecurityAlgorithms.HmacSha256);

            // Crear el token JWT
            var token = new JwtSecurityToken(
                issuer: "Quanovan",
                audience: "Quanovan.website",
                claims: new[] { new Claim(ClaimTypes.Name, Validation.Username) },
                expires: DateTime.UtcNow.AddHours(24),
                signingCredentials: credentials
            );

            // Serializar el token y devolverlo
            string tokenString = new JwtSecurityTokenHandler().WriteToken(token);
            Result.Token = tokenString;
            Result.Username = Validation.Username;
            // Overwrites the token stored on the user row, so only the most recently issued token
            // is kept there.
            Validation.Token = tokenString;
            await db.SaveChangesAsync();

            return Ok(Result);
        }

        [HttpPost("[action]")]
        public async Task<IActionResult> Google([FromBody] GoogleSignInData Body)
        {

            Login Result = new Login();

            // ValidateAsync rejects ID tokens whose audience is not in this list, so this must be
            // the client ID the front end signs in with.
            var clientId = "YOUR_GOOGLE_CLIENT_ID.apps.googleusercontent.com";
            var settings = new GoogleJsonWebSignature.ValidationSettings()
            {
                Audience = new List<string>() { clientId }
            };
            var token = Body.credential;
            GoogleJsonWebSignature.Payload payload;
            try
            {
                // Checks the token's signature, expiry, issuer and audience. Only
                // InvalidJwtException is turned into 401; any other exception propagates.
                payload = await GoogleJsonWebSignature.ValidateAsync(token, settings);
            }
            catch (InvalidJwtException)
            {
                return Unauthorized("Credenciales invalidas");
            }
            // The Google account is matched by its email against Username, so these users must be
            // stored with their email as username.
            var Validation = await db.T_Users.Where(u => u.Username == payload.Email).FirstOrDefaultAsync();
            if (Validation == null)
            {
                return Unauthorized("Credenciales invalidas");
            }
            var Has_Access = await db.T_Chats_Access.Where(u => u.User_ID == Validation.ID).FirstOrDefaultAsync();
            if (Has_Access == null)
            {
                return Unauthorized("No cuentas con acceso a ningun chat bot");
            }
            var key = Configuration["Jwt:AuthenticatorKey"];
            var securityKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key));
            var credentials = new SigningCredentials(securityKey, SecurityAlgorithms.HmacSha256);

            // Crear el token JWT
            var tokenJWT = new JwtSecurityToken(
                issuer: "Quanovan",
                audience: "Quanovan.website",
                claims: new[] { new Claim(ClaimTypes.Name, Validation.Username) },
                expires: DateTime.UtcNow.AddHours(24),
                signingCredentials: credentials
            );

            // Serializar el token y devolverlo
            string tokenString = new JwtSecurityTokenHandler().WriteToken(tokenJWT);
            Result.Token = tokenString;
            Result.Username = Validation.Username;
            Validation.Token = tokenString;
            await db.SaveChangesAsync();

            return Ok(Result);
        }

        [HttpPost("[action]")]
        public async Task<IActionResult> Facebook([FromBody] FacebookSignInData Body)
        {
            Login Result = new Login();
            var Email = "";
            using (var httpClient = new HttpClient())
            {
                try
                {
                    // Asks the Graph API for the email of the token's owner. A null AccessToken
                    // makes Uri.EscapeDataString throw ArgumentNullException, which this catch
                    // does not handle.
                    var response = await httpClient.GetAsync($"https://graph.facebook.com/me?fields=email&access_token={Uri.EscapeDataString(Body.AccessToken)}");
                    // A rejected or expired token yields a non-2xx status, which this call turns
                    // into HttpRequestException and therefore into 401.
                    response.EnsureSuccessStatusCode();
                    var responseString = await response.Content.ReadAsStringAsync();
                    // The reply is parsed dynamically, so email is read by property name at run
                    // time rather than through a typed model.
                    dynamic data = JsonConvert.DeserializeObject(responseString);
                    // Extraer el correo electrónico del objeto de datos del usuario
                    Email = data.email;
                } catch (HttpRequestException)
                {

                    return Unauthorized("Credenciales invalidas");
                }
            }
            // As in the Google path, the returned email must equal a stored username.
            var Validation = await db.T_Users.Where(u => u.Username == Email).FirstOrDefaultAsync();
            if (Validation == null)
            {
                return Unauthorized("Credenciales invalidas");
            }
            var Has_Access = await db.T_Chats_Access.Where(u => u.User_ID == Validation.ID).FirstOrDefaultAsync();
            if (Has_Access == null)
            {
                return Unauthorized("No cuentas con acceso a ningun chat bot");
            }
            var key = Configuration["Jwt:AuthenticatorKey"];
            var securityKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key));
            var credentials = new SigningCredentials(securityKey, SecurityAlgorithms.HmacSha256);

            // Crear el token JWT
            var token = new JwtSecurityToken(
                issuer: "Quanovan",
                audience: "Quanovan.website",
                claims: new[] { new Claim(ClaimTypes.Name, Validation.Username) },
                expires: DateTime.UtcNow.AddHours(24),
                signingCredentials: credentials
            );

            // Serializar el token y devolverlo
            string tokenString = new JwtSecurityTokenHandler().WriteToken(token);
            Result.Token = tokenString;
            Result.Username = Validation.Username;
            Validation.Token = tokenString;
            await db.SaveChangesAsync();

            return Ok(Result);
        }


    }
}
