/*
 * Wires up the host: the EF Core context on PostgreSQL, and MVC controllers built from the
 * application module's services with the route convention, both filters and the stream formatter.
 * At start, it creates the schema.
 */
using Melteria.UserManagement.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.EntityFrameworkCore;
using Volo.Abp;
using Volo.Abp.Modularity;

namespace Melteria.UserManagement.Host;

/// <summary>
/// The start: the module's app services as HTTP API on the PostgreSQL database named by the
/// connection string "Default", whose schema is made at start.
/// </summary>
[DependsOn(typeof(UserManagementApplicationModule))]
public class UserManagementHostModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var services = context.Services;
        services.AddLocalization();
        services.AddDbContext<UserManagementDbContext>(options => options.UseNpgsql(services.GetConfiguration().GetConnectionString("Default")));
        // Anything that asks for a plain DbContext gets the same scoped UserManagementDbContext
        // instance.
        services.AddScoped<DbContext>(serviceProvider => serviceProvider.GetRequiredService<UserManagementDbContext>());
        services.AddControllers(options =>
            {
                options.Conventions.Add(new AutoApiConvention());
                options.Filters.Add<UnitOfWorkFilter>();
                options.Filters.Add<ErrorFilter>();
                options.OutputFormatters.Insert(0, new RemoteStreamContentOutputFormatter());
            })
            .ConfigureApplicationPartManager(manager =>
            {
                // Adding the application assembly as a part gets its services scanned, and the
                // provider makes them controllers. AddControllersAsServices then resolves those
                // controllers from the container, together with their constructor dependencies.
                manager.ApplicationParts.Add(new AssemblyPart(typeof(UserManagementApplicationModule).Assembly));
                manager.FeatureProviders.Add(new AppServiceControllerFeatureProvider());
            })
            .AddControllersAsServices();
    }

    public override async Task OnApplicationInitializationAsync(ApplicationInitializationContext context)
    {
        // The context is scoped, so a scope is made for it. EnsureCreatedAsync builds a schema
        // only when the database has none and leaves an existing one as it is.
        using var scope = context.ServiceProvider.CreateScope();
        await scope.ServiceProvider.GetRequiredService<UserManagementDbContext>().Database.EnsureCreatedAsync();
    }
}
