/*
 * Runs the application host in-process against a PostgreSQL database for every test class in the
 * "host" collection. The HostFactory constructor wipes that database and hands its connection
 * string to the app before the host is built. ConfigureWebHost adds a handler that records each
 * MergedReferringPhysicianEto published in the host into MergedEvents. ApiTest builds on the
 * shared factory: one HttpClient plus helpers for JSON requests, error-body checks, resolving
 * services from the host, and values that other tests will not collide with.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Melteria.UserManagement.EntityFrameworkCore;
using Melteria.UserManagement.EventBus.ETOs;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.EventBus.Distributed;

namespace Melteria.UserManagement.Tests;

/// <summary>The host in-process on a fresh PostgreSQL test database (TEST_CONNECTION, else a local default).</summary>
public class HostFactory : WebApplicationFactory<Program>
{
    public HostFactory()
    {
        var connectionString = Environment.GetEnvironmentVariable("TEST_CONNECTION")
            ?? "Host=localhost;Port=5432;Database=UserManagementTests;Username=postgres;Password=postgres";
        // The double underscore maps this variable to the ConnectionStrings:Default configuration
        // key. It must be set before the host is built, which first happens when a test calls
        // CreateClient.
        Environment.SetEnvironmentVariable("ConnectionStrings__Default", connectionString);
        using var dbContext = new UserManagementDbContext(new DbContextOptionsBuilder<UserManagementDbContext>().UseNpgsql(connectionString).Options);
        // The database is dropped so that a test run does not see rows left by an earlier run. It
        // happens once per factory, not once per test.
        dbContext.Database.EnsureDeleted();
    }

    /// <summary>
    /// The list is shared by every test in the collection, so recorded events accumulate across
    /// tests.
    /// </summary>
    public List<MergedReferringPhysicianEto> MergedEvents { get; } = [];

    protected override void ConfigureWebHost(IWebHostBuilder builder)
        => builder.ConfigureServices(services => services.AddTransient<IDistributedEventHandler<MergedReferringPhysicianEto>>(_ => new MergeRecorder(MergedEvents)));

    private class MergeRecorder(List<MergedReferringPhysicianEto> events) : IDistributedEventHandler<MergedReferringPhysicianEto>
    {
        public Task HandleEventAsync(MergedReferringPhysicianEto eventData)
        {
            events.Add(eventData);
            return Task.CompletedTask;
        }
    }
}

/// <summary>
/// xUnit builds one HostFactory for all classes in this collection and runs those classes one after
/// another, not in parallel. As a result, all of them share one host and one database.
/// </summary>
[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFactory>;

[Collection("host")]
public abstract class ApiTest(HostFactory factory)
{
    protected static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    protected readonly HostFactory Factory = factory;
    /// <summary>
    /// Creating the client builds and starts the host on first use.
    /// </summary>
    protected readonly HttpClient Client = factory.CreateClient();

    /// <summary>
    /// A null body sends a request with no content. Otherwise the body is serialized by its runtime
    /// type with web (camelCase) options.
    /// </summary>
    protected Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, object body = null)
        => Client.SendAsync(new HttpRequestMessage(method, url) { Content = body == null ? null : JsonContent.Create(body, body.GetType(), options: Json) });

    protected async Task<T> SendAsync<T>(HttpMethod method, string url, object body = null)
    {
        var response = await SendAsync(method, url, body);
        // On failure the assertion message is the response body, which shows the server's error.
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return await response.Content.ReadFromJsonAsync<T>(Json);
    }

    protected async Task AssertErrorAsync(HttpResponseMessage response, int status, string message)
    {
        Assert.Equal(status, (int)response.StatusCode);
        // Expects an error body shaped like {"error":{"message":...}} and compares the message
        // exactly.
        Assert.Equal(message, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetProperty("message").GetString());
    }

    /// <summary>
    /// Each call opens a new DI scope, so scoped services such as the DbContext do not reuse
    /// tracked entities. Reads through them come from the database.
    /// </summary>
    protected T Service<T>() => Factory.Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Appends the first 8 hex digits of a new GUID, so Unique("P") gives a 9-character code such
    /// as "P" followed by 8 hex characters.
    /// </summary>
    protected static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Upper bound is exclusive, so the result is always a 10-digit number from 1000000000 to
    /// 9999999998.
    /// </summary>
    protected static string PhoneNumber() => Random.Shared.NextInt64(1_000_000_000, 9_999_999_999).ToString();
}
