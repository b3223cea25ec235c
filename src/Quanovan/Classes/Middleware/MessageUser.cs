using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Quanovan.Classes.General;

namespace Quanovan.Classes.Middleware
{
    // Con el token de un usuario (api/Authenticator) el mensaje solo puede hablar por ese mismo usuario
    public class MessageUser : IActionFilter
    {
        public void OnActionExecuting(ActionExecutingContext context)
        {
            string? Username = context.HttpContext.User.Identity?.Name;
            // Requests with no authenticated name pass unchecked. Any Message argument that names
            // a different user is answered with 403 before the action runs.
            if (Username != null && context.ActionArguments.Values.OfType<Message>().Any(m => m.Username != Username))
            {
                context.Result = new ForbidResult();
            }
        }

        public void OnActionExecuted(ActionExecutedContext context)
        {
        }
    }
}
