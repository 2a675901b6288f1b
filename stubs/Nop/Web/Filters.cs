// Stands in for nopCommerce's MVC filters: CheckPermission (Nop.Web.Framework.Mvc.Filters), ParameterBasedOnFormName
// and FormValueRequired (Nop.Web.Framework.Controllers).
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Security;

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>
    /// Lets the action run only when the current customer has one of the permissions; otherwise answers 403
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public partial class CheckPermissionAttribute : Attribute, IAsyncAuthorizationFilter
    {
        public CheckPermissionAttribute(string permissionSystemName)
        {
            PermissionSystemNames = new List<string> { permissionSystemName };
        }

        public CheckPermissionAttribute(params string[] permissionSystemNames)
        {
            PermissionSystemNames = permissionSystemNames.ToList();
        }

        public IList<string> PermissionSystemNames { get; }

        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            var permissionService = context.HttpContext.RequestServices.GetRequiredService<IPermissionService>();

            foreach (var permission in PermissionSystemNames)
            {
                if (await permissionService.AuthorizeAsync(permission))
                    return;
            }

            context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
        }
    }
}

namespace Nop.Web.Framework.Controllers
{
    /// <summary>
    /// Sets the action's bool parameter to whether the posted form has a key starting with the form name
    /// (e.g. the "save-continue" button)
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public partial class ParameterBasedOnFormNameAttribute : ActionFilterAttribute
    {
        protected readonly string _formKeyName;
        protected readonly string _actionParameterName;

        public ParameterBasedOnFormNameAttribute(string formKeyName, string actionParameterName)
        {
            _formKeyName = formKeyName;
            _actionParameterName = actionParameterName;
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            var request = context.HttpContext.Request;
            var found = request.HasFormContentType &&
                request.Form.Keys.Any(key => key.StartsWith(_formKeyName, StringComparison.InvariantCultureIgnoreCase));

            context.ActionArguments[_actionParameterName] = found;
        }
    }

    /// <summary>
    /// Selects the action only when the posted form has one of the keys
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public partial class FormValueRequiredAttribute : ActionMethodSelectorAttribute
    {
        protected readonly string[] _submitButtonNames;

        public FormValueRequiredAttribute(params string[] submitButtonNames)
        {
            _submitButtonNames = submitButtonNames;
        }

        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            if (!request.HasFormContentType)
                return false;

            try
            {
                // This stub accepts a button when its key is present or its value is non-empty,
                // whereas nopCommerce requires a non-empty value unless told to validate the name
                // only, and can also match keys by prefix.
                return _submitButtonNames.Any(name => !string.IsNullOrEmpty(request.Form[name]) ||
                    request.Form.Keys.Contains(name, StringComparer.InvariantCultureIgnoreCase));
            }
            catch (InvalidDataException)
            {
                return false;
            }
        }
    }
}
