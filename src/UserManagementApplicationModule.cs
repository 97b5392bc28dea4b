/*
 * Sets up the user management application layer: it loads its listed modules first, then registers
 * AutoMapper as the object mapper and adds this assembly's mapping profiles.
 */
using Melteria.Shared;
using Microsoft.Extensions.Localization;
using Melteria.Masterdata.Localization;
using Melteria.UserManagement.Localization;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Application;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.AutoMapper;
using Volo.Abp.Content;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;

namespace Melteria.UserManagement;

[DependsOn(
    typeof(sharedApplicationModule),
    typeof(UserManagementDomainModule),
    
    typeof(UserManagementApplicationContractsModule),
    typeof(AbpDddApplicationModule),
    typeof(AbpAutoMapperModule)
    )]
public class UserManagementApplicationModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        // Application services that set ObjectMapperContext to this module type, as
        // UserManagementAppService does, use the mapper registered here.
        context.Services.AddAutoMapperObjectMapper<UserManagementApplicationModule>();
        Configure<AbpAutoMapperOptions>(options =>
        {
            // With validate set to false, mapping profiles are not checked for unmapped members at
            // startup.
            options.AddMaps<UserManagementApplicationModule>(validate: false);
        });

    }


}
