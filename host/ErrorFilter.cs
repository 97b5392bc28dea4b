/*
 * Turns the two ABP exception types into JSON error answers and leaves every other exception to
 * the rest of the pipeline.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Volo.Abp;
using Volo.Abp.Domain.Entities;

namespace Melteria.UserManagement.Host;

/// <summary>Answers as ABP does: a user-friendly error with 403, a missing entity with 404, each as {"error":{"message":…}}.</summary>
public class ErrorFilter : IExceptionFilter
{
    public void OnException(ExceptionContext context)
    {
        int? status = context.Exception switch
        {
            UserFriendlyException => StatusCodes.Status403Forbidden,
            EntityNotFoundException => StatusCodes.Status404NotFound,
            _ => null
        };
        // Any other exception stays unhandled and keeps its usual handling.
        if (status == null)
            return;
        context.Result = new ObjectResult(new { error = new { message = context.Exception.Message } }) { StatusCode = status };
        context.ExceptionHandled = true;
    }
}
