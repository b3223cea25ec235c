/*
 * Requests an API token by posting a username and password as JSON to the given endpoint, and
 * reports the outcome as a TokenResult code and message instead of throwing for failures inside
 * the request. IsTokenExpired separately reads a JWT string's expiry without verifying its
 * signature. It can only tell whether a token looks current, not whether it is genuine.
 */
using Newtonsoft.Json;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Quanovan.Classes.Middleware
{
    public class TokenResult
    {
        public int Code { get; set; }
        public string Message { get; set; }
    }
    public static class Token
    {
        public static async Task<TokenResult> GetOrRefreshApiToken(string Username, string Password, string Endpoint)
        {
            TokenResult Result = new TokenResult();
            string url = Endpoint;
            // The anonymous object serializes with the property names as written, so Username "a"
            // and Password "b" are sent as {"Username":"a","Password":"b"}.
            var data = new { Username, Password };
            using (HttpClient client = new HttpClient())
            {
                try
                {

                    string json = JsonConvert.SerializeObject(data);
                    var content = new StringContent(json, Encoding.UTF8, "application/json");

                    var response = await client.PostAsync(url, content); 
                    if(response.IsSuccessStatusCode)
                    {
                        string responseString = await response.Content.ReadAsStringAsync();
                        // Any 2xx status is reported as 200, so a 201 reply also comes back with
                        // Code 200 and the raw response body as Message.
                        Result.Code = 200; 
                        Result.Message = responseString;
                        return Result;
                    }
                    
                    string responseError = await response.Content.ReadAsStringAsync();
                    Result.Code = (int)response.StatusCode;
                    Result.Message = responseError;
                    return Result;

                }catch(Exception Ex)
                {
                    // Any exception, such as an unreachable host or an invalid URL, is mapped to
                    // 500. A caller therefore cannot tell it apart from a server that really
                    // returned 500.
                    Result.Code = 500;
                    Result.Message = Ex.Message;
                    return Result;
                }
            }
        }

        public static bool IsTokenExpired(string token)
        {
            try
            {
                var tokenHandler = new JwtSecurityTokenHandler();
                // ReadToken only parses the token and throws on a malformed string, which the
                // catch turns into "expired"; the null check covers the case where the result is
                // not a JwtSecurityToken.
                var jwtToken = tokenHandler.ReadToken(token) as JwtSecurityToken;

                // ValidTo is DateTime.MinValue when the token has no exp claim, so such a token
                // counts as expired. No clock skew is allowed: a token one second past exp is
                // expired.
                if (jwtToken == null || jwtToken.ValidTo < DateTime.UtcNow)
                {
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }
    }
}
