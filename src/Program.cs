/*
 * Sets up and runs the web API: controllers with a global filter that forbids a request whose
 * message names a user other than the authenticated one, a SQLite chatbot database, and JWT bearer
 * checks that accept tokens signed with either configured key. On startup it also creates the
 * database and seeds it.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using Quanovan.Classes.Middleware;
using Quanovan.Models;
using System.Text;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllers(options => options.Filters.Add<MessageUser>());
builder.Services.AddDbContext<ChatbotContext>(options => options.UseSqlite(builder.Configuration.GetConnectionString("Chatbot")));

// LoginController y AuthenticatorController firman con llaves distintas, se aceptan ambas
string[] Keys = { builder.Configuration["Jwt:LoginKey"], builder.Configuration["Jwt:AuthenticatorKey"] };
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(options =>
{
    options.TokenValidationParameters = new TokenValidationParameters
    {
        ValidIssuer = "Quanovan",
        ValidAudience = "Quanovan.website",
        IssuerSigningKeys = Keys.Select(k => new SymmetricSecurityKey(Encoding.UTF8.GetBytes(k)))
    };
});

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<ChatbotContext>();
    // EnsureCreated returns true only when it has just created the schema, so the seed script runs
    // once per fresh database.
    if (db.Database.EnsureCreated())
    {
        db.Database.ExecuteSqlRaw(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Seed.sql")));
    }
}

app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

app.Run();
