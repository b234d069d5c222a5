/*
 * Middleware that authenticates the caller before UI request posts run. For routed UiRequests Post
 * actions that carry a requestName route value, it looks the name up in the RequestTypeCache and
 * checks that type's UiRequestAttribute. Unless the attribute marks the request anonymous, it
 * authenticates with the default authorization policy. UseUi registers it, and it has to run after
 * routing, because before routing the route values are empty and no request is recognised.
 */
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Ui
{
    public static class UiConfigurationExtensions
    {
        public static IApplicationBuilder UseUi(this IApplicationBuilder app)
        {
            return app.UseMiddleware<UiRequestAuthenticationMiddleware>();
        }
    }

    public class UiRequestAuthenticationMiddleware 
    {
        private readonly RequestDelegate _next;

        public UiRequestAuthenticationMiddleware(RequestDelegate next) 
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context) 
        {
            var route = context.GetRouteData();

            var uiRequestName = GetUiRequestName(route);

            // Requests that are not UI posts pass through untouched.
            if (uiRequestName != null)
            {
                await AuthenticateUiRequestAsync(context, uiRequestName);
            }

            // The pipeline always continues, even when authentication fails; rejecting the caller
            // is left to later authorization.
            await _next(context); 
        }

        private static string? GetUiRequestName(RouteData route)
        {
            // These are case-sensitive ordinal string comparisons, so a differently cased
            // controller or action value is not treated as a UI request.
            if (route.Values["controller"] as string == "UiRequests" && route.Values["action"] as string == "Post")
            {
                if (route.Values["requestName"] is string requestName)
                {
                    return requestName;
                }
            }

            return null;
        }

        private static async Task AuthenticateUiRequestAsync(HttpContext context, string requestName)
        {
            var requestType = context.RequestServices.GetRequiredService<RequestTypeCache>().GetType(requestName);

            // A name unknown to the cache gives a null type, and a type without the attribute
            // gives a null attribute; neither gets authenticated here.
            var uiRequestAttribute = requestType?.GetCustomAttribute<UiRequestAttribute>(false);

            if (uiRequestAttribute != null && uiRequestAttribute.Access != UiRequestAccess.Anonymous)
            {
                var authorizationPolicyProvider = context.RequestServices.GetRequiredService<IAuthorizationPolicyProvider>();

                var authorizationPolicy = await authorizationPolicyProvider.GetDefaultPolicyAsync();

                var policyEvaluator = context.RequestServices.GetRequiredService<IPolicyEvaluator>();

                // This runs the default policy's authentication schemes and, on success, sets
                // context.User; it does not authorize or end the request.
                await policyEvaluator.AuthenticateAsync(authorizationPolicy, context);
            }
        }
    }
}
