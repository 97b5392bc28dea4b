/*
 * Base class that points derived application services at the user management localization resource
 * and object-mapping context.
 */
using AutoMapper;
using Melteria.UserManagement.Localization;
using Volo.Abp.Application.Services;
using Volo.Abp.AutoMapper;

namespace Melteria.UserManagement;

/* Inherit your application services from this class.
 */
public abstract class UserManagementAppService : ApplicationService
{
    protected UserManagementAppService()
    {
        LocalizationResource = typeof(UserManagementResource);
        // Lets ObjectMapper in derived services use the mappings tied to this application module.
        ObjectMapperContext = typeof(UserManagementApplicationModule);
    }
}
