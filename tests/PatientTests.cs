/*
 * Exercises the patient HTTP API under /api/app/patient from end to end: create, get, list filters
 * and paging, auto-complete search, update, delete, the edit form, phone lookup, activation,
 * weight and xlsx export. It also calls the streaming service directly. The host and database are
 * shared by the whole collection and rows from other tests stay. For that reason each test makes
 * patients with unique codes or names and asserts only through filters on those values. Some
 * checks go past the API to the identity user store and the repositories resolved from the host.
 */
using System.Net;
using Melteria.UserManagement.Patient;
using NPOI.XSSF.UserModel;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Microsoft.AspNetCore.Identity;
using Volo.Abp.Identity;
using IdentityUser = Volo.Abp.Identity.IdentityUser;

namespace Melteria.UserManagement.Tests;

public class PatientTests(HostFactory factory) : ApiTest(factory)
{
    private const string Api = "/api/app/patient";

    private static CreateUpdatePatientDto NewPatient(string code, string firstName = "Ann") => new()
    {
        Code = code,
        Password = "Secret123!",
        FirstName = firstName,
        LastName = "Lee",
        DateOfBirth = new DateTime(1990, 5, 1),
        Gender = Gender.Female,
        PatientContactInfoDto = [new() { ContactInfoId = ContactInfo.MobilePhone, Value = PhoneNumber() }, new() { ContactInfoId = ContactInfo.Email, Value = code + "@example.com" }]
    };

    private Task<PatientDto> CreateAsync(CreateUpdatePatientDto input) => SendAsync<PatientDto>(HttpMethod.Post, Api, input);

    private Task<PagedResultDto<PatientDto>> ListAsync(string query) => SendAsync<PagedResultDto<PatientDto>>(HttpMethod.Get, $"{Api}?{query}");

    /// <summary>
    /// Auto-complete is a POST that carries the search text in the query string, not in the body.
    /// </summary>
    private Task<List<AutoCompleteResultDto>> AutoCompleteAsync(string input) => SendAsync<List<AutoCompleteResultDto>>(HttpMethod.Post, $"{Api}/search-auto-complete?input={input}");

    [Fact]
    public async Task Create_then_get_returns_contacts_platform_id_and_login_user()
    {
        var code = Unique("P");
        var created = await CreateAsync(NewPatient(code));

        var patient = await SendAsync<PatientDto>(HttpMethod.Get, $"{Api}/{created.Id}");

        Assert.Equal(code, patient.Code);
        // The platform id must be the PacsIdentifierGenerator patient hash of the code.
        Assert.Equal(new PacsIdentifierGenerator(code).HashPatient(), patient.PlatformUniqueId);
        // Order() makes the check independent of the returned order. The expected list is written
        // in ascending enum order.
        Assert.Equal([ContactInfo.MobilePhone, ContactInfo.Email], patient.PatientContactInfoDto.Select(c => c.ContactInfoId).Order());
        Assert.Equal(code, patient.LinkedUser.UserName);
        Assert.Equal(code + "@example.com", patient.LinkedUser.Email);
        // The login user created with the patient carries exactly the role "Patient".
        Assert.Equal(["Patient"], (await Service<IIdentityUserAppService>().FindByUsernameAsync(code)).RoleNames);
    }

    [Fact]
    public async Task Code_taken_by_a_local_user_gets_a_suffix_and_a_failed_login_user_leaves_no_patient()
    {
        var code = Unique("P");
        await CreateAsync(NewPatient(code));

        // A second patient with the same code gets "_" plus two or three digits appended, for
        // example "Pab12cd34" becomes "Pab12cd34_42". Its login user takes that suffixed code as
        // user name.
        var second = await CreateAsync(NewPatient(code));
        Assert.Matches($"^{code}_\\d{{2,3}}$", second.Code);
        Assert.Equal(second.Code, second.LinkedUser.UserName);
        Assert.Equal(second.Id, Assert.Single(await AutoCompleteAsync(second.Code)).Id);

        var noPassword = NewPatient(Unique("P"));
        noPassword.Password = null;
        // The identity store rejects the missing password with 403 and its own message. The zero
        // count shows that the patient is not kept when its login user fails.
        await AssertErrorAsync(await SendAsync(HttpMethod.Post, Api, noPassword), 403, "The Password field is required.");
        Assert.Equal(0, (await ListAsync($"Code={noPassword.Code}")).TotalCount);
    }

    [Fact]
    public async Task List_filters_sorts_pages_and_counts()
    {
        var name = Unique("N");
        var vip = NewPatient(Unique("P"), name + "a");
        vip.IsVip = true;
        vip.Gender = Gender.Male;
        var young = NewPatient(Unique("P"), name + "b");
        young.DateOfBirth = new DateTime(2000, 1, 1);
        await CreateAsync(vip);
        var youngPatient = await CreateAsync(young);

        // The uppercased name still matches, so the Name filter ignores case. Sorting firstName
        // desc puts name+"b" (young) before name+"a" (vip), so the single item on a one-row page
        // is young, while TotalCount still counts both.
        var page = await ListAsync($"Name={name.ToUpper()}&Sorting=firstName desc&MaxResultCount=1");
        Assert.Equal(2, page.TotalCount);
        Assert.Equal(young.FirstName, Assert.Single(page.Items).FirstName);
        Assert.Equal(vip.Code, Assert.Single((await ListAsync($"Name={name}&IsVip=true")).Items).Code);
        // Gender is passed as its numeric value. Only the Male vip is expected to match, because
        // young keeps Female.
        Assert.Equal(vip.Code, Assert.Single((await ListAsync($"Name={name}&Gender=1")).Items).Code);
        // Age here is the current year minus the birth year 2000. The vip born in 1990 falls
        // outside it.
        Assert.Equal(young.Code, Assert.Single((await ListAsync($"Name={name}&Age={DateTime.Now.Year - 2000}")).Items).Code);
        Assert.Equal(young.Code, Assert.Single((await ListAsync($"PhoneNumber={young.PatientContactInfoDto[0].Value}")).Items).Code);
        Assert.Equal(young.Code, Assert.Single((await ListAsync($"Code={young.Code}")).Items).Code);
        // The PlatformUniqueId filter finds the patient both by its raw code and by the stored
        // hash from the next line.
        Assert.Equal(young.Code, Assert.Single((await ListAsync($"PlatformUniqueId={young.Code}")).Items).Code);
        Assert.Equal(young.Code, Assert.Single((await ListAsync($"PlatformUniqueId={youngPatient.PlatformUniqueId}")).Items).Code);
    }

    [Fact]
    public async Task Update_keeps_blank_code_and_password_rebuilds_search_entries_and_updates_login_user()
    {
        var input = NewPatient(Unique("P"), Unique("Old"));
        input.IdentityTypeValue = Unique("ID");
        var created = await CreateAsync(input);
        var update = NewPatient(null, Unique("New"));
        // A blank password and the null code on this update are meant to leave the stored values
        // as they were.
        update.Password = " ";
        update.IdentityTypeValue = input.IdentityTypeValue;
        update.PatientContactInfoDto[1].Value = update.FirstName + "@example.com";

        var updated = await SendAsync<PatientDto>(HttpMethod.Put, $"{Api}/{created.Id}", update);

        Assert.Equal(input.Code, updated.Code);
        Assert.Null((await Service<IRepository<PatientEntity, Guid>>().GetAsync(created.Id)).Password);
        var identityUser = await Service<IRepository<IdentityUser, Guid>>().GetAsync(created.LinkedUser.Id);
        Assert.Equal(PasswordVerificationResult.Success, new PasswordHasher<IdentityUser>().VerifyHashedPassword(identityUser, identityUser.PasswordHash, "Secret123!"));
        // The search entries are rebuilt: the unchanged identity value still finds the patient,
        // while the old first name and old phone find nothing, and the new phone finds it.
        Assert.Equal(created.Id, Assert.Single(await AutoCompleteAsync(input.IdentityTypeValue)).Id);
        Assert.Empty(await AutoCompleteAsync(input.FirstName));
        Assert.Empty(await AutoCompleteAsync(input.PatientContactInfoDto[0].Value));
        Assert.Equal(created.Id, Assert.Single(await AutoCompleteAsync(update.PatientContactInfoDto[0].Value)).Id);
        var patient = await SendAsync<PatientDto>(HttpMethod.Get, $"{Api}/{created.Id}");
        Assert.Equal(2, patient.PatientContactInfoDto.Count);
        var user = patient.LinkedUser;
        // The expected name has two spaces between the first name and "Lee". The test pins that
        // exact format.
        Assert.Equal($"{update.FirstName}  Lee", user.Name);
        Assert.Equal(update.PatientContactInfoDto[0].Value, user.PhoneNumber);
        Assert.Equal(update.FirstName + "@example.com", user.Email);

        // A non-null code on update renames the login user to the new code.
        update.Code = Unique("P");
        await SendAsync<PatientDto>(HttpMethod.Put, $"{Api}/{created.Id}", update);
        Assert.Equal(update.Code, (await SendAsync<PatientDto>(HttpMethod.Get, $"{Api}/{created.Id}")).LinkedUser.UserName);
    }

    [Fact]
    public async Task Delete_removes_the_patient_and_a_missing_one_answers_404()
    {
        var created = await CreateAsync(NewPatient(Unique("P")));

        Assert.True((await SendAsync(HttpMethod.Delete, $"{Api}/{created.Id}")).IsSuccessStatusCode);

        Assert.Equal(0, (await ListAsync($"Code={created.Code}")).TotalCount);
        // After delete, GET fails and PUT on the same id answers 404 instead of recreating the
        // patient.
        Assert.False((await SendAsync(HttpMethod.Get, $"{Api}/{created.Id}")).IsSuccessStatusCode);
        var response = await SendAsync(HttpMethod.Put, $"{Api}/{created.Id}", NewPatient(null));
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }

    [Fact]
    public async Task Edit_form_ids_by_phone_activation_and_weight()
    {
        var input = NewPatient(Unique("P"));
        input.PatientContactInfoDto.Add(new() { ContactInfoId = ContactInfo.HomePhone, Value = PhoneNumber() });
        var created = await CreateAsync(input);

        var form = await SendAsync<CreateUpdatePatientDto>(HttpMethod.Get, $"{Api}/{created.Id}/for-update");
        // The edit form returns the three contacts: mobile, email and the added home phone.
        Assert.Equal((input.FirstName, input.DateOfBirth, 3), (form.FirstName, form.DateOfBirth, form.PatientContactInfoDto.Count));
        // Both phone contacts (mobile and home) resolve to this patient alone. The email at index
        // 1 is not treated as a phone and gives an empty list.
        foreach (var phone in input.PatientContactInfoDto.Where(c => c.ContactInfoId != ContactInfo.Email))
            Assert.Equal([created.Id], await SendAsync<List<Guid>>(HttpMethod.Get, $"{Api}/patient-ids-with-mobile?input={phone.Value}"));
        Assert.Empty(await SendAsync<List<Guid>>(HttpMethod.Get, $"{Api}/patient-ids-with-mobile?input={input.PatientContactInfoDto[1].Value}"));

        // Only the GETs below are asserted, so the flag read back is the proof that activate and
        // deactivate worked.
        await SendAsync(HttpMethod.Post, $"{Api}/{created.Id}/activate");
        Assert.True((await SendAsync<PatientDto>(HttpMethod.Get, $"{Api}/{created.Id}")).IsActive);
        await SendAsync(HttpMethod.Post, $"{Api}/{created.Id}/deactivate");
        Assert.False((await SendAsync<PatientDto>(HttpMethod.Get, $"{Api}/{created.Id}")).IsActive);

        var weighed = await SendAsync<PatientDto>(HttpMethod.Put, $"{Api}/{created.Id}/weight", new UpdatePatientWeightDto { Weight = 71.5 });
        Assert.Equal(71.5, weighed.Weight);
    }

    [Fact]
    public async Task Export_answers_an_xlsx_of_the_filtered_patients()
    {
        var created = await CreateAsync(NewPatient(Unique("P"), Unique("Ann")));

        // The export is filtered by the unique code, so exactly one data row is expected under the
        // header.
        var response = await SendAsync(HttpMethod.Post, $"{Api}/export", new GetPatientListDto { Code = created.Code });

        Assert.True(response.IsSuccessStatusCode);
        using var workbook = new XSSFWorkbook(await response.Content.ReadAsStreamAsync());
        var sheet = workbook.GetSheet("Patients");
        Assert.Equal("Code", sheet.GetRow(0).GetCell(0).StringCellValue);
        Assert.Equal(1, sheet.LastRowNum);
        // The first six cells are all text: code, platform id, first name, last name, gender by
        // name and birth date as yyyy-MM-dd.
        Assert.Equal([created.Code, created.PlatformUniqueId, created.FirstName, "Lee", "Female", "1990-05-01"], sheet.GetRow(1).Cells.Take(6).Select(c => c.StringCellValue));
        await CreateAsync(NewPatient(Unique("P")));
        // The other patient has the first name "Ann", which does not contain the longer unique
        // name, so the Name filter still gives one row.
        response = await SendAsync(HttpMethod.Post, $"{Api}/export", new GetPatientListDto { Name = created.FirstName });
        using var filtered = new XSSFWorkbook(await response.Content.ReadAsStreamAsync());
        Assert.Equal((1, created.Code), (filtered.GetSheet("Patients").LastRowNum, filtered.GetSheet("Patients").GetRow(1).GetCell(0).StringCellValue));
        response = await SendAsync(HttpMethod.Post, $"{Api}/export", new GetPatientListDto { Code = Unique("None") });
        using var empty = new XSSFWorkbook(await response.Content.ReadAsStreamAsync());
        Assert.Equal(0, empty.GetSheet("Patients").LastRowNum);
    }

    [Fact]
    public async Task Streaming_reads_rows_in_id_order_after_the_last_processed_id()
    {
        var vip = NewPatient(Unique("P"));
        vip.IsVip = true;
        await CreateAsync(vip);
        var service = Service<IPatientStreamingService>();

        // Streams every patient in the database, not only those from this test.
        var all = await service.StreamPatientsAsync(new PatientStreamingFilters()).ToListAsync();
        // Resuming after the first id must give exactly the remaining rows, so rows come in
        // ascending Id order and the cursor excludes LastProcessedId itself.
        var rest = await service.StreamPatientsAsync(new PatientStreamingFilters { LastProcessedId = all[0].Id }).ToListAsync();

        // The estimate equals the streamed count only while no other test writes at the same time,
        // which holds because the collection runs serially.
        Assert.Equal(await service.GetEstimatedCountAsync(new PatientStreamingFilters()), all.Count);
        Assert.Equal(all.Skip(1).Select(r => r.Id), rest.Select(r => r.Id));
        Assert.Equal(all.Select(r => r.Id).Order(), all.Select(r => r.Id));
        Assert.Contains(vip.Code, (await service.StreamPatientsAsync(new PatientStreamingFilters { IsVip = true }).ToListAsync()).Select(r => r.Code));
        // The vip keeps NewPatient's Female gender, so the Male filter must leave it out.
        Assert.DoesNotContain(vip.Code, (await service.StreamPatientsAsync(new PatientStreamingFilters { Gender = Gender.Male }).ToListAsync()).Select(r => r.Code));
    }
}
