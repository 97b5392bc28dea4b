/*
 * Integration tests for the referring-physician HTTP API. They cover create and get, suffixed
 * codes, list filters, updates to search entries and the login password, autocomplete, notes,
 * select lists, activation and merging. NewPhysician builds a full payload with a portal login and
 * can point AssignedUserId at another physician's login user. CreateAsync, GetAsync and
 * AutoCompleteAsync wrap SendAsync for the routes used most often. The merge test also resolves
 * the application service directly inside a DI scope and reads the merge events captured on
 * Factory, to check how publication depends on the unit of work.
 */
using Melteria.Masterdata.PagedResultToSelectTwo;
using Melteria.Masterdata.Shared;
using Melteria.UserManagement.Patient;
using Melteria.UserManagement.ReferringPhysician;
using PasswordHasher = Microsoft.AspNetCore.Identity.PasswordHasher<Volo.Abp.Identity.IdentityUser>;
using PasswordVerificationResult = Microsoft.AspNetCore.Identity.PasswordVerificationResult;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using Volo.Abp.Uow;

namespace Melteria.UserManagement.Tests;

public class ReferringPhysicianTests(HostFactory factory) : ApiTest(factory)
{
    /// <summary>
    /// Base route to which ids and action names are appended.
    /// </summary>
    private const string Api = "/api/app/referring-physician";

    /// <summary>
    /// assignedUserId defaults to null, so a physician is created unassigned unless a test passes
    /// another physician's LinkedUserId.
    /// </summary>
    private static CreateUpdateReferringPhysicianDto NewPhysician(Guid? assignedUserId = null) => new()
    {
        ReferringPhysicianName = Unique("Dr "),
        SecondaryLanguageName = Unique("Sec"),
        Speciality = "Cardiology",
        Password = "Secret123!",
        Notes = "Prefers email",
        CommissionValue = 5.5m,
        Address = new AddressDto(Guid.NewGuid(), "Region", "City", "State", "Country"),
        CoveragePlan = new() { ProviderName = "Provider", CoveragePlanName = "Gold" },
        ResponsibleSales = new() { UserFullName = "Sally Sales" },
        PortalLoginAccess = true,
        AssignedUserId = assignedUserId,
        ReferringPhysicianContactInfoDto = [new() { ContactInfoId = ContactInfo.MobileNumber, Value = PhoneNumber() }]
    };

    private Task<ReferringPhysicianDto> CreateAsync(CreateUpdateReferringPhysicianDto input) => SendAsync<ReferringPhysicianDto>(HttpMethod.Post, Api, input);

    private Task<ReferringPhysicianDto> GetAsync(Guid id) => SendAsync<ReferringPhysicianDto>(HttpMethod.Get, $"{Api}/{id}");

    private Task<List<AutoCompleteResultDto>> AutoCompleteAsync(string input) => SendAsync<List<AutoCompleteResultDto>>(HttpMethod.Post, $"{Api}/search-auto-complete?input={input}");

    [Fact]
    public async Task Create_stores_everything_and_get_returns_it_with_assigned_and_login_user()
    {
        // The first physician only serves as the assignee; its LinkedUserId is the value that the
        // second payload's AssignedUserId points to.
        var assigned = await CreateAsync(NewPhysician());
        var input = NewPhysician(assigned.LinkedUserId);

        var physician = await GetAsync((await CreateAsync(input)).Id);

        // The code is assigned by the server and must be "RP" followed by digits.
        Assert.Matches("^RP[0-9]+$", physician.Code);
        Assert.Equal((input.ReferringPhysicianName, 5.5m, "City", "State"), (physician.ReferringPhysicianName, physician.CommissionValue, physician.Address.CityName, physician.Address.StateName));
        Assert.Equal(("Gold", "Sally Sales", true), (physician.CoveragePlan.CoveragePlanName, physician.ResponsibleSales.UserFullName, physician.PortalLoginAccess));
        // The assigned user's user name is expected to equal the assignee physician's code,
        // because a login user takes the physician code as its name.
        Assert.Equal(assigned.Code, physician.AssignedUser.UserName);
        // The login user is expected to be named by the code and to carry the first contact value
        // as its phone number.
        Assert.Equal((physician.Code, input.ReferringPhysicianContactInfoDto[0].Value), (physician.LinkedUser.UserName, physician.LinkedUser.PhoneNumber));
        Assert.Equal(["ReferringPhysician"], (await Service<IIdentityUserAppService>().FindByUsernameAsync(physician.Code)).RoleNames);
    }

    [Fact]
    public async Task Code_taken_by_a_local_user_gets_a_suffix()
    {
        var before = await CreateAsync(NewPhysician());
        // Predicts the next generated code, for example "RP17" gives "RP18", and then takes it
        // through a patient so that the generator collides.
        var nextCode = "RP" + (long.Parse(before.Code[2..]) + 1);
        await SendAsync<PatientDto>(HttpMethod.Post, "/api/app/patient", new CreateUpdatePatientDto { Code = nextCode, Password = "Secret123!" });

        var physician = await CreateAsync(NewPhysician());

        // The new code is expected to be the taken code plus an underscore and two or three
        // digits, and the login user is expected to use that suffixed code as its name.
        Assert.Matches($"^{nextCode}_\\d{{2,3}}$", physician.Code);
        Assert.Equal(physician.Code, physician.LinkedUser.UserName);
    }

    [Fact]
    public async Task List_filters_by_name_codes_and_ids()
    {
        var first = await CreateAsync(NewPhysician());
        var second = await CreateAsync(NewPhysician());

        // MaxResultCount=1000 makes sure the results the test looks for are not cut off by paging.
        Task<PagedResultDto<ReferringPhysicianDto>> ListAsync(string query) => SendAsync<PagedResultDto<ReferringPhysicianDto>>(HttpMethod.Get, $"{Api}?MaxResultCount=1000&{query}");
        // The slice [3..] skips the "Dr " prefix, and the rest is upper-cased, so the name filter
        // must match part of a name regardless of case.
        Assert.Equal(first.Id, Assert.Single((await ListAsync($"Name={first.ReferringPhysicianName[3..].ToUpper()}")).Items).Id);
        // Repeated Codes parameters bind to one list; the test expects both physicians back, with
        // the newer one listed first.
        Assert.Equal([second.Id, first.Id], (await ListAsync($"Codes={first.Code}&Codes={second.Code}")).Items.Select(p => p.Id));
        Assert.Equal(second.Id, Assert.Single((await ListAsync($"Ids={second.Id}")).Items).Id);
        // One Codes value is empty, and the first physician is still expected in the results, so
        // an empty code must not narrow the list to the second physician alone.
        Assert.Contains(first.Id, (await ListAsync($"Codes=&Codes={second.Code}")).Items.Select(p => p.Id));
    }

    [Fact]
    public async Task Update_rebuilds_search_entries_and_gives_the_login_user_the_portal_password_then_delete()
    {
        var input = NewPhysician();
        var created = await CreateAsync(input);
        var update = NewPhysician();
        // PortalLoginPassword is only set on the update, so the create-time password should be
        // replaced on the linked user.
        update.PortalLoginPassword = "Portal123!";

        await SendAsync<ReferringPhysicianDto>(HttpMethod.Put, $"{Api}/{created.Id}", update);

        // The secondary name and phone number from the create payload should no longer be found
        // once the update replaces them.
        Assert.Empty(await AutoCompleteAsync(input.SecondaryLanguageName));
        Assert.Empty(await AutoCompleteAsync(input.ReferringPhysicianContactInfoDto[0].Value));
        Assert.Single(await AutoCompleteAsync(update.ReferringPhysicianContactInfoDto[0].Value));
        // The user is read from the repository to reach PasswordHash, which the test then checks
        // with ASP.NET Core Identity's PasswordHasher.
        var user = await Service<IRepository<IdentityUser, Guid>>().GetAsync(created.LinkedUserId!.Value);
        Assert.Equal((created.Code, update.ReferringPhysicianName), (user.UserName, user.Name));
        // Expects the stored hash to verify against the portal password exactly, not as a result
        // that needs rehashing.
        Assert.Equal(PasswordVerificationResult.Success, new PasswordHasher().VerifyHashedPassword(user, user.PasswordHash, "Portal123!"));

        Assert.True((await SendAsync(HttpMethod.Delete, $"{Api}/{created.Id}")).IsSuccessStatusCode);
        // After the delete, a filter by the deleted id must return zero results.
        Assert.Equal(0, (await SendAsync<PagedResultDto<ReferringPhysicianDto>>(HttpMethod.Get, $"{Api}?Ids={created.Id}")).TotalCount);
    }

    [Fact]
    public async Task Autocomplete_of_active_ones_notes_select_list_linked_user_and_activation()
    {
        var created = await CreateAsync(NewPhysician());

        // The query is padded with spaces and upper-cased, so autocomplete must trim its input and
        // match regardless of case.
        var found = Assert.Single(await AutoCompleteAsync($" {created.SecondaryLanguageName.ToUpper()} "));
        // The expected display value is the name, the code and the speciality, each separated by "
        // - ".
        Assert.Equal($"{created.ReferringPhysicianName} - {created.Code} - Cardiology", found.DisplayValue);
        await SendAsync(HttpMethod.Post, $"{Api}/{created.Id}/deactivate");
        // A deactivated physician must drop out of autocomplete, and it should be found again
        // after activation.
        Assert.Empty(await AutoCompleteAsync(created.ReferringPhysicianName));
        Assert.False((await GetAsync(created.Id)).IsActive);
        await SendAsync(HttpMethod.Post, $"{Api}/{created.Id}/activate");
        Assert.Single(await AutoCompleteAsync(created.ReferringPhysicianName));

        Assert.Equal("Prefers email", await Client.GetStringAsync($"{Api}/{created.Id}/physician-notes"));
        // An unknown id is expected to return an empty body rather than an error status.
        Assert.Equal("", await Client.GetStringAsync($"{Api}/{Guid.NewGuid()}/physician-notes"));
        // The select list filtered by ids shows the name and the code, without the speciality.
        var item = Assert.Single(await SendAsync<List<SelectTwoDto<Guid>>>(HttpMethod.Get, $"{Api}/referring-physician-select-list?ids={created.Id}"));
        Assert.Equal($"{created.ReferringPhysicianName} - {created.Code}", item.Text);
        // A reverse lookup: from the login user's id back to the physician id.
        Assert.Equal(created.Id, await SendAsync<Guid?>(HttpMethod.Get, $"{Api}/physician-id-by-linked-user-id?linkedUserId={created.LinkedUserId}"));
    }

    [Fact]
    public async Task Merge_deactivates_the_others_and_publishes_only_when_the_unit_of_work_completes()
    {
        var survivor = await CreateAsync(NewPhysician());
        var merged = await CreateAsync(NewPhysician());

        // The merge runs in its own scope, inside a transactional unit of work that is disposed
        // without being completed. The test therefore expects no merge event and the merged
        // physician to stay active.
        using (var scope = Factory.Services.CreateScope())
        using (scope.ServiceProvider.GetRequiredService<IUnitOfWorkManager>().Begin(isTransactional: true))
            Assert.True(await scope.ServiceProvider.GetRequiredService<IReferringPhysicianAppService>().MergeReferringPhysicianAsync([merged.Id], survivor.Id));
        Assert.DoesNotContain(Factory.MergedEvents, e => e.ActivatedId == survivor.Id);
        Assert.True((await GetAsync(merged.Id)).IsActive);

        // A list that holds only the survivor is expected to return false and publish nothing.
        Assert.False(await SendAsync<bool>(HttpMethod.Post, $"{Api}/merge-referring-physician?activatedId={survivor.Id}", new[] { survivor.Id }));
        Assert.DoesNotContain(Factory.MergedEvents, e => e.ActivatedId == survivor.Id);

        // With the survivor and one other id sent over HTTP, the request's unit of work completes,
        // so exactly one event is expected for the survivor.
        Assert.True(await SendAsync<bool>(HttpMethod.Post, $"{Api}/merge-referring-physician?activatedId={survivor.Id}", new[] { survivor.Id, merged.Id }));
        var published = Assert.Single(Factory.MergedEvents, e => e.ActivatedId == survivor.Id);
        // The event carries the survivor's name and a count of 2, matching the two ids sent. The
        // merged physician is expected to end inactive and the survivor active.
        Assert.Equal((survivor.ReferringPhysicianName, 2), (published.PhysicianName, published.DeActivatedIds.Count));
        Assert.False((await GetAsync(merged.Id)).IsActive);
        Assert.True((await GetAsync(survivor.Id)).IsActive);
    }
}
