/*
 * Integration tests that drive the performing-physician HTTP API and check the stored physician
 * and its linked identity user. NewPhysician builds a complete create payload with fresh text
 * values and the class-wide modality-group and service ids. CreateAsync and GetAsync wrap
 * SendAsync for the POST and GET-by-id routes. Each test creates its own physicians, so tests
 * depend only on the uniqueness of the generated names, user names and emails, not on one
 * another's data.
 */
using Melteria.Masterdata.PagedResultToSelectTwo;
using Melteria.UserManagement.Patient;
using Melteria.UserManagement.PerformingPhysician;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Identity;

namespace Melteria.UserManagement.Tests;

public class PerformingPhysicianTests(HostFactory factory) : ApiTest(factory)
{
    /// <summary>
    /// Base route for every request in this class; the id, activation and lookup routes are built
    /// by appending to it.
    /// </summary>
    private const string Api = "/api/app/performing-physician";
    /// <summary>
    /// Static, so each id is generated once and shared by every test in the class; duplicate
    /// detection relies on the same Guid being reused across fee entries.
    /// </summary>
    private static readonly Guid Ct = Guid.NewGuid(), Mr = Guid.NewGuid(), Scan = Guid.NewGuid();

    /// <summary>
    /// Default payload: one mobile contact, one modality-group fee of 10 percent covering CT and
    /// MR, and one fixed fee of 50 for the Scan service. The name falls back to a Unique value with
    /// the "Dr " prefix.
    /// </summary>
    private static CreateUpdatePerformingPhysicianDto NewPhysician(string name = null) => new()
    {
        PerformingPhysicianName = name ?? Unique("Dr "),
        UserName = Unique("dr"),
        Email = Unique("dr") + "@example.com",
        Password = "Secret123!",
        PerformingPhysicianContactInfoDto = [new() { ContactInfoId = ContactInfo.Mobile, Value = PhoneNumber() }],
        PerformingPhysicianModalityGroups = [new() { CalculatedValue = 10, IsPercentage = true, ModalityGroups = [new() { Id = Ct, Name = "CT" }, new() { Id = Mr, Name = "MR" }] }],
        PerformingPhysicianServices = [new() { CalculatedValue = 50, Services = [new() { Id = Scan, Name = "Scan" }] }]
    };

    private Task<PerformingPhysicianDto> CreateAsync(CreateUpdatePerformingPhysicianDto input) => SendAsync<PerformingPhysicianDto>(HttpMethod.Post, Api, input);

    private Task<PerformingPhysicianDto> GetAsync(Guid id) => SendAsync<PerformingPhysicianDto>(HttpMethod.Get, $"{Api}/{id}");

    [Fact]
    public async Task Create_stores_code_fees_and_login_user_and_get_returns_them()
    {
        var input = NewPhysician();
        var created = await CreateAsync(input);

        var physician = await GetAsync(created.Id);

        // The code is not sent in the payload; the test expects the server to assign "PP" followed
        // by digits only.
        Assert.Matches("^PP[0-9]+$", physician.Code);
        Assert.Equal(input.PerformingPhysicianContactInfoDto[0].Value, Assert.Single(physician.PerformingPhysicianContactInfo).Value);
        var groups = Assert.Single(physician.PerformingPhysicianModalityGroups);
        Assert.Equal((10m, true), (groups.CalculatedValue, groups.IsPercentage));
        // Both sides are sorted before comparing, so the order in which the server returns the
        // groups does not matter.
        Assert.Equal(new[] { Ct, Mr }.Order(), groups.ModalityGroups.Select(g => g.Id).Order());
        Assert.Equal(("Scan", 50m), (Assert.Single(Assert.Single(physician.PerformingPhysicianServices).Services).Name, physician.PerformingPhysicianServices[0].CalculatedValue));
        Assert.Equal((input.UserName, input.Email), (physician.LinkedUser.UserName, physician.LinkedUser.Email));
        // The login user is expected to hold exactly one role, named after the physician type.
        Assert.Equal(["PerformingPhysician"], (await Service<IIdentityUserAppService>().FindByUsernameAsync(input.UserName)).RoleNames);
    }

    [Fact]
    public async Task Modality_group_or_service_listed_twice_answers_403_and_stores_nothing()
    {
        var twiceGroup = NewPhysician();
        // A second fee entry names CT again, so CT appears in two entries of the same payload
        // rather than twice in one entry.
        twiceGroup.PerformingPhysicianModalityGroups.Add(new() { ModalityGroups = [new() { Id = Ct, Name = "CT" }] });
        var twiceService = NewPhysician();
        // Here the duplicate sits inside the single service entry: Scan is listed twice in its
        // Services list.
        twiceService.PerformingPhysicianServices[0].Services.Add(new() { Id = Scan, Name = "Scan" });

        // The server is expected to refuse both payloads with status 403 and a message naming the
        // repeated item.
        await AssertErrorAsync(await SendAsync(HttpMethod.Post, Api, twiceGroup), 403, "Duplicate modality groups found: CT");
        await AssertErrorAsync(await SendAsync(HttpMethod.Post, Api, twiceService), 403, "Duplicate services found: Scan");

        // A rejected create must leave no physician behind; a search by each payload's name should
        // find none.
        foreach (var name in new[] { twiceGroup.PerformingPhysicianName, twiceService.PerformingPhysicianName })
            Assert.Equal(0, (await SendAsync<PagedResultDto<PerformingPhysicianDto>>(HttpMethod.Get, $"{Api}?Name={name}")).TotalCount);
        // The identity user is also expected to be absent, so the login user must not be created
        // when the physician is rejected.
        Assert.Null(await Service<IIdentityUserAppService>().FindByUsernameAsync(twiceGroup.UserName));
    }

    [Fact]
    public async Task Code_taken_by_a_local_user_gets_a_suffix_and_the_user_name_follows()
    {
        var before = await CreateAsync(NewPhysician());
        // Predicts the next generated code: for example "PP41" becomes "PP" + (41 + 1) = "PP42".
        var nextCode = "PP" + (long.Parse(before.Code[2..]) + 1);
        // A patient is created with that predicted code as its identity, so the code the generator
        // picks next is already in use by another local user.
        await SendAsync<PatientDto>(HttpMethod.Post, "/api/app/patient", new CreateUpdatePatientDto { Code = nextCode, Password = "Secret123!" });

        var physician = await CreateAsync(NewPhysician());

        // The expected code is the taken code plus an underscore and two or three digits, for
        // example "PP42_07". The doubled braces in the interpolated string produce the regex
        // quantifier {2,3}.
        Assert.Matches($"^{nextCode}_\\d{{2,3}}$", physician.Code);
        Assert.Equal(physician.Code, physician.UserName);
        Assert.Equal(physician.Code, physician.LinkedUser.UserName);
    }

    [Fact]
    public async Task Update_defaults_user_name_and_email_replaces_or_clears_fees_and_updates_login_user()
    {
        var input = NewPhysician();
        var created = await CreateAsync(input);
        var update = NewPhysician();
        (update.UserName, update.Email, update.PerformingPhysicianModalityGroups) = (null, null, null);
        // Only the fee value changes here, so the services are expected to be replaced with the
        // new value of 70 rather than appended.
        update.PerformingPhysicianServices[0].CalculatedValue = 70;

        await SendAsync<PerformingPhysicianDto>(HttpMethod.Put, $"{Api}/{created.Id}", update);

        var physician = await GetAsync(created.Id);
        // With no email given, the expected address is the code followed by "@local.local".
        Assert.Equal((created.Code, $"{created.Code}@local.local"), (physician.UserName, physician.Email));
        Assert.Null(physician.PerformingPhysicianModalityGroups);
        Assert.Equal(70m, Assert.Single(physician.PerformingPhysicianServices).CalculatedValue);
        Assert.Equal(update.PerformingPhysicianContactInfoDto[0].Value, Assert.Single(physician.PerformingPhysicianContactInfo).Value);
        // The same login user (same Id) is expected to be renamed to the code and to carry the new
        // physician name.
        var user = await Service<IIdentityUserAppService>().FindByUsernameAsync(created.Code);
        Assert.Equal((created.LinkedUserId, update.PerformingPhysicianName), (user.Id, user.Name));
        // The old user name from the create payload should no longer resolve to any user.
        Assert.Null(await Service<IIdentityUserAppService>().FindByUsernameAsync(input.UserName));
        // Autocomplete should match only the new name, showing that the search entries were
        // rebuilt on update.
        Assert.Empty(await SendAsync<List<AutoCompleteResultDto>>(HttpMethod.Post, $"{Api}/search-auto-complete?input={input.PerformingPhysicianName}"));
        Assert.Single(await SendAsync<List<AutoCompleteResultDto>>(HttpMethod.Post, $"{Api}/search-auto-complete?input={update.PerformingPhysicianName}"));
    }

    [Fact]
    public async Task List_autocomplete_select_lists_activation_and_delete()
    {
        var created = await CreateAsync(NewPhysician());

        // The slice [3..] drops the first three characters, the length of the "Dr " prefix.
        // Upper-casing the rest means the filter must match a part of the name regardless of case.
        var list = await SendAsync<PagedResultDto<PerformingPhysicianDto>>(HttpMethod.Get, $"{Api}?Name={created.PerformingPhysicianName[3..].ToUpper()}&Code={created.Code}");
        Assert.Equal(created.Id, Assert.Single(list.Items).Id);
        // A matching name combined with Code=0 should return nothing, so the two filters are
        // combined rather than either one being enough.
        Assert.Equal(0, (await SendAsync<PagedResultDto<PerformingPhysicianDto>>(HttpMethod.Get, $"{Api}?Name={created.PerformingPhysicianName}&Code=0")).TotalCount);
        // Autocomplete is searched by the phone number, so contact values are expected to be
        // searchable alongside names.
        var found = Assert.Single(await SendAsync<List<AutoCompleteResultDto>>(HttpMethod.Post, $"{Api}/search-auto-complete?input={created.PerformingPhysicianContactInfo.First().Value}"));
        Assert.Equal((created.Id, created.PerformingPhysicianName), (found.Id, found.DisplayValue));
        Assert.Contains(await SendAsync<List<SelectTwoDto<Guid>>>(HttpMethod.Get, $"{Api}/select-two-list"), s => s.Id == created.Id && s.Text == created.PerformingPhysicianName);
        // This list is keyed by the linked user's id instead of the physician's id, with the same
        // display text.
        Assert.Contains(await SendAsync<List<SelectTwoDto<Guid>>>(HttpMethod.Get, $"{Api}/select-two-list-user-ids"), s => s.Id == created.LinkedUserId && s.Text == created.PerformingPhysicianName);

        // The activation routes are checked by reading IsActive back through GET after each call.
        await SendAsync(HttpMethod.Post, $"{Api}/{created.Id}/deactivate");
        Assert.False((await GetAsync(created.Id)).IsActive);
        await SendAsync(HttpMethod.Post, $"{Api}/{created.Id}/activate");
        Assert.True((await GetAsync(created.Id)).IsActive);

        // After a successful delete, a search by the code should return zero results.
        Assert.True((await SendAsync(HttpMethod.Delete, $"{Api}/{created.Id}")).IsSuccessStatusCode);
        Assert.Equal(0, (await SendAsync<PagedResultDto<PerformingPhysicianDto>>(HttpMethod.Get, $"{Api}?Code={created.Code}")).TotalCount);
    }
}
