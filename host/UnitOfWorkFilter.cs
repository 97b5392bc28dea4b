using Microsoft.AspNetCore.Mvc.Filters;
using Volo.Abp.Uow;

namespace Melteria.UserManagement.Host;

/// <summary>Runs each request in a unit of work, transactional but for GET, completed when the action succeeds.</summary>
public class UnitOfWorkFilter(IUnitOfWorkManager unitOfWorkManager) : IAsyncActionFilter
{
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        using var unitOfWork = unitOfWorkManager.Begin(isTransactional: !HttpMethods.IsGet(context.HttpContext.Request.Method));
        var result = await next();
        if (result.Exception == null || result.ExceptionHandled)
            await unitOfWork.CompleteAsync();
    }
}
