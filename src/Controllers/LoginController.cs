/*
 * Issues a signed JWT to a caller whose username and password match the one pair in configuration.
 * Authenticate returns 400 for missing fields and 401 for a mismatch. Otherwise it signs a token
 * with HMAC-SHA256 using the configured login key and returns the compact token string.
 */
using Microsoft.AspNetCore.Mvc;
using Quanovan.Classes.General;
using Microsoft.IdentityModel.Tokens;
using System.Text;
using System.Security.Claims;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.AspNetCore.Authorization;

namespace Quanovan.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    [AllowAnonymous]
    public class LoginController : ControllerBase
    {
        private readonly IConfiguration Configuration;

        public LoginController(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        [HttpPost("[action]")]
        [AllowAnonymous]
        public IActionResult Authenticate([FromBody] Authenticate Body)
        {

            // Whitespace-only values count as missing, so they get 400 rather than 401.
            if (Body == null || string.IsNullOrWhiteSpace(Body.Username) || string.IsNullOrWhiteSpace(Body.Password))
            {
                return BadRequest(new { message = "Username and password are required" });
            }

            // Both values must equal their configuration entries exactly, case included.
            if (!(Body.Username == Configuration["Api:Username"] && Body.Password == Configuration["Api:Password"]))
            {
                return Unauthorized(new { message = "Invalid credentials" });
            }

            var key = Encoding.UTF8.GetBytes(Configuration["Jwt:LoginKey"]); // Store securely!!
            var securityKey = new SymmetricSecurityKey(key);
            var credentials = new SigningCredentials(securityKey, SecurityAlgorithms.HmacSha256);

            // No claims are passed, so the token carries only issuer, audience and an expiry 24
            // hours after issue.
            var token = new JwtSecurityToken(
                issuer: "Quanovan",
                audience: "Quanovan.website",
                expires: DateTime.UtcNow.AddHours(24),
                signingCredentials: credentials
            );

            var tokenHandler = new JwtSecurityTokenHandler();
            var tokenString = tokenHandler.WriteToken(token);
            // The raw token string is the whole response body.
            return Ok(tokenString);
        }
    }
}
