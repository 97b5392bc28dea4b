/*
 * Registers the ABP module graph, initializes the modules on the built service provider (which
 * creates the schema), then maps and serves the controllers.
 */
using Melteria.UserManagement.Host;
using Volo.Abp;

var builder = WebApplication.CreateBuilder(args);
await builder.Services.AddApplicationAsync<UserManagementHostModule>();
var app = builder.Build();
await app.Services.GetRequiredService<IAbpApplicationWithExternalServiceProvider>().InitializeAsync(app.Services);
app.MapControllers();
await app.RunAsync();

public partial class Program;
