/*
 * Makes application service classes into MVC controllers, then gives each of their actions exactly
 * one route and one verb. The feature provider picks the types while application parts are
 * scanned. The convention then runs over the built application model. It takes the route segment
 * from the class name, the verb and action segment from the method name, and each binding source
 * from the parameter's name, its type and the chosen verb.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Volo.Abp.Application.Services;

namespace Melteria.UserManagement.Host;

/// <summary>Each application service class is a controller, as ABP's auto API controllers are.</summary>
public class AppServiceControllerFeatureProvider : ControllerFeatureProvider
{
    /// <summary>
    /// A type qualifies only as a public, non-abstract, non-generic class that implements
    /// IApplicationService.
    /// </summary>
    protected override bool IsController(TypeInfo typeInfo)
        => typeof(IApplicationService).IsAssignableFrom(typeInfo) && typeInfo is { IsClass: true, IsAbstract: false, IsPublic: true, IsGenericType: false };
}

/// <summary>
/// ABP's route conventions: /api/app/{service}/{id?}/{action}, the verb from the method name's
/// prefix, an id from the route, other simple values from the query, and an object or list in
/// the body of a POST or PUT.
/// </summary>
public partial class AutoApiConvention : IApplicationModelConvention
{
    /// <summary>
    /// Prefixes are tried in order and the first match wins, so GetList and GetAll must come before
    /// Get: GetListAsync gives GET with no action segment, not GET /list. A name with no listed
    /// prefix falls back to POST and keeps its whole name.
    /// </summary>
    private static readonly (string Prefix, string Verb)[] Verbs =
    [
        ("GetList", "GET"), ("GetAll", "GET"), ("Get", "GET"), ("Put", "PUT"), ("Update", "PUT"), ("Delete", "DELETE"),
        ("Remove", "DELETE"), ("Create", "POST"), ("Add", "POST"), ("Insert", "POST"), ("Post", "POST")
    ];

    public void Apply(ApplicationModel application)
    {
        foreach (var controller in application.Controllers.Where(c => typeof(IApplicationService).IsAssignableFrom(c.ControllerType)))
        {
            var service = Kebab(controller.ControllerType.Name.Replace("AppService", ""));
            foreach (var action in controller.Actions)
            {
                var name = action.ActionMethod.Name.EndsWith("Async") ? action.ActionMethod.Name[..^5] : action.ActionMethod.Name;
                var (prefix, verb) = Verbs.FirstOrDefault(v => name.StartsWith(v.Prefix), (Prefix: "", Verb: "POST"));
                name = name[prefix.Length..];
                // Tracing GetForUpdateAsync(Guid id): Async is dropped, Get gives GET, the rest
                // ForUpdate becomes for-update, and the id parameter adds a segment, giving GET
                // api/app/{service}/{id}/for-update. ActivateAsync(Guid id) matches no prefix, so
                // it becomes POST .../{id}/activate.
                var template = $"api/app/{service}"
                    + (action.Parameters.Any(p => p.Name == "id") ? "/{id}" : "")
                    + (name.Length > 0 ? "/" + Kebab(name) : "");
                // Removes whatever selectors attributes or earlier conventions made, so this route
                // and verb are the action's only entry.
                action.Selectors.Clear();
                action.Selectors.Add(new SelectorModel
                {
                    AttributeRouteModel = new AttributeRouteModel(new RouteAttribute(template)),
                    ActionConstraints = { new HttpMethodActionConstraint([verb]) }
                });
                foreach (var parameter in action.Parameters)
                {
                    // A parameter named id comes from the route. A simple type, or any parameter
                    // on GET or DELETE, comes from the query string. A complex type on POST or PUT
                    // comes from the body.
                    parameter.BindingInfo = new BindingInfo
                    {
                        BindingSource = parameter.Name == "id" ? BindingSource.Path
                            : IsSimple(parameter.ParameterType) || verb is "GET" or "DELETE" ? BindingSource.Query
                            : BindingSource.Body
                    };
                }
            }
        }
    }

    private static bool IsSimple(Type type)
    {
        // Unwraps a nullable, so int? or Guid? counts as simple like its base type; any type not
        // listed is complex.
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(Guid) || type == typeof(decimal) || type == typeof(DateTime);
    }

    /// <summary>
    /// Puts a hyphen before each capital except the first character, then lowers everything:
    /// SearchAutoComplete becomes search-auto-complete.
    /// </summary>
    private static string Kebab(string name) => UpperCase().Replace(name, "-$1").ToLowerInvariant();

    [GeneratedRegex("(?<!^)([A-Z])")]
    private static partial Regex UpperCase();
}
