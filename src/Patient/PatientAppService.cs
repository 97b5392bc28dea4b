/*
 * Serves patient records through the ABP CRUD base class. It adds filtered queries that load
 * contact and search-cluster details, create and update paths that keep a linked identity user and
 * a set of search strings in step with each patient, autocomplete and phone lookups, and a
 * streamed Excel export. Create runs in its own transactional unit of work: it inserts the
 * patient, adjusts the code if a local user already has that username, adds search entries,
 * creates and links the identity user, then saves twice before completing. Update finds the
 * identity user by the code the patient had before the edit. Export turns the list filter into
 * streaming filters and passes the resulting patient stream to the Excel writer.
 */
using Melteria.Masterdata.Localization;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Uow;

namespace Melteria.UserManagement.Patient;

public class PatientAppService : CrudAppService<PatientEntity,  //The Patient entity
    PatientDto, //Used to show Patients
    Guid, //Primary key of the Patient entity
    GetPatientListDto, //Used for paging/sorting
    CreateUpdatePatientDto, //Used to create a new Patient
    CreateUpdatePatientDto>, //Used to update a Patient
    IPatientAppService
{
    /// <summary>
    /// Read-only access to local users, used only to test whether a username equal to the new
    /// patient's code already exists.
    /// </summary>
    private readonly IReadOnlyRepository<UserStorage.LocalUserEntity, Guid> LocalUserRepository;
    /// <summary>
    /// Passed into the platform-id matching specification when the list is filtered by platform
    /// unique id.
    /// </summary>
    private readonly IHashFunction HashFunction;
    /// <summary>
    /// Used only by the export path, which supplies the estimated count and the patient stream.
    /// </summary>
    private readonly IPatientStreamingService StreamingService;
    private readonly StreamingExcelWriter ExcelWriter;
    protected IStringLocalizer<MasterdataResource> Localizer;
    /// <summary>
    /// Used only by the export path to log progress and failures.
    /// </summary>
    protected ILogger<PatientAppService> Logger;

    /// <summary>
    /// Gets columns to exclude from export (overrideable by derived classes)
    /// </summary>
    protected virtual string[] ExcludedColumns => new[] { nameof(PatientDto.Id) };

    /// <summary>
    /// The patient repository goes to the base class, which exposes it as Repository.
    /// </summary>
    public PatientAppService(IStringLocalizer<MasterdataResource> localizer, IRepository<PatientEntity, Guid> repository, IReadOnlyRepository<UserStorage.LocalUserEntity, Guid> userStorageRepository,
        IHashFunction hashFunction, ILogger<PatientAppService> logger, IPatientStreamingService streamingService, StreamingExcelWriter excelWriter) : base(repository)
    {
        LocalUserRepository = userStorageRepository;
        HashFunction = hashFunction;
        StreamingService = streamingService;
        ExcelWriter = excelWriter;
        Localizer = localizer;
        Logger = logger;
    }

    /// <summary>
    /// Each WhereIf adds its condition only when its input is set: a blank string, zero Age or
    /// Gender, or IsVip false adds nothing, so IsVip false returns VIP and non-VIP patients alike.
    /// Name is a case-insensitive substring of first or last name. Phone must equal the value of
    /// some contact entry of any type.
    /// </summary>
    protected override async Task<IQueryable<PatientEntity>> CreateFilteredQueryAsync(GetPatientListDto input)
    {
        var repo = await Repository.WithDetailsAsync(x => x.PatientContactInfo, x => x.PatientSearchCluster);

        repo = repo
              .WhereIf(!string.IsNullOrWhiteSpace(input.Name), x => (x.FirstName.ToLower().Contains(input.Name.ToLower()) || x.LastName.ToLower().Contains(input.Name.ToLower())))
              .WhereIf(input.IsVip, x => x.IsVip == input.IsVip)
              .WhereIf(!string.IsNullOrWhiteSpace(input.PhoneNumber), x => x.PatientContactInfo.Any(c => c.Value == input.PhoneNumber))
              .WhereIf(input.Age > 0, x => x.DateOfBirth <= DateTime.Today.AddYears(-input.Age) && x.DateOfBirth > DateTime.Today.AddYears(-input.Age - 1))
              .WhereIf(input.Gender > 0, x => x.Gender == input.Gender)
              .WhereIf(!string.IsNullOrWhiteSpace(input.PlatformUniqueId), new PatientMatchingHashSpecification(input.PlatformUniqueId, HashFunction).ToExpression())
              .WhereIf(!string.IsNullOrWhiteSpace(input.Code), x => x.Code == input.Code);

        return repo;
    }

    /// <summary>
    /// FirstOrDefault returns null when no patient has this id.
    /// </summary>
    protected override async Task<PatientEntity> GetEntityByIdAsync(Guid id)
    {
        var repo = await Repository.WithDetailsAsync(x => x.PatientSearchCluster, x => x.PatientContactInfo);
        return repo.FirstOrDefault(x => x.Id == id);
    }

    /// <summary>
    /// requiresNew opens a transaction separate from any caller's, so everything written through
    /// this unit of work rolls back together on failure.
    /// </summary>
    public override async Task<PatientDto> CreateAsync(CreateUpdatePatientDto input)
    {
        using IUnitOfWork unitOfWork = LazyServiceProvider.LazyGetRequiredService<IUnitOfWorkManager>().Begin(requiresNew: true, isTransactional: true);
        try
        {
            var patient = ObjectMapper.Map<CreateUpdatePatientDto, PatientEntity>(input);
            // Tenant is set before the platform id and insert so the stored row carries it.
            TryToSetTenantId(patient);

            // Runs before insert so the patient is stored with a non-blank platform id.
            SetPlatformUniqueId(patient);

            // autoSave flushes the insert immediately, before the username check and user
            // creation.
            patient = await Repository.InsertAsync(patient, autoSave: true);

            // Dont let mobile create user if same username exist. 
            var userNameTaken = await LocalUserRepository.AnyAsync(x => x.UserName == patient.Code);
            // Next(99, 999) gives 99 to 998, so a taken code such as P100 becomes, for example,
            // P100_457.
            if (userNameTaken)
                patient.Code = $"{patient.Code}_{new Random().Next(99, 999)}";

            // Create entry for patient name in PatientSearchCluster
            patient.AddSearchClusterEntry(GuidGenerator.Create(), $"{input.FirstName} {input.LastName}");
            // The secondary-language name is added even when it is blank.
            patient.AddSearchClusterEntry(GuidGenerator.Create(), input.SecondaryLanguageName);

            if (!string.IsNullOrWhiteSpace(input.IdentityTypeValue))
            {
                patient.AddSearchClusterEntry(GuidGenerator.Create(), input.IdentityTypeValue);
            }

            // Only the first contact entry of each type is indexed; a missing or blank value adds
            // no entry.
            if (!string.IsNullOrWhiteSpace(input.PatientContactInfoDto.FirstOrDefault(x => x.ContactInfoId == ContactInfo.MobilePhone)?.Value))
            {
                patient.AddSearchClusterEntry(GuidGenerator.Create(), input.PatientContactInfoDto.FirstOrDefault(x => x.ContactInfoId == ContactInfo.MobilePhone)?.Value);
            }

            if (!string.IsNullOrWhiteSpace(input.PatientContactInfoDto.FirstOrDefault(x => x.ContactInfoId == ContactInfo.HomePhone)?.Value))
            {
                patient.AddSearchClusterEntry(GuidGenerator.Create(), input.PatientContactInfoDto.FirstOrDefault(x => x.ContactInfoId == ContactInfo.HomePhone)?.Value);
            }

            if (!string.IsNullOrWhiteSpace(input.PatientContactInfoDto.FirstOrDefault(x => x.ContactInfoId == ContactInfo.Fax)?.Value))
            {
                patient.AddSearchClusterEntry(GuidGenerator.Create(), input.PatientContactInfoDto.FirstOrDefault(x => x.ContactInfoId == ContactInfo.Fax)?.Value);
            }

            if (!string.IsNullOrWhiteSpace(input.PatientContactInfoDto.FirstOrDefault(x => x.ContactInfoId == ContactInfo.Email)?.Value))
            {
                patient.AddSearchClusterEntry(GuidGenerator.Create(), input.PatientContactInfoDto.FirstOrDefault(x => x.ContactInfoId == ContactInfo.Email)?.Value);
            }

            // Creates the identity user with the possibly suffixed code as username; its id is
            // stored on the patient.
            var user = await EmitEntityCreatedEventAsync(patient);
            patient.SetLinkedUser(user.Id);

            await Repository.UpdateAsync(patient);
            // This first save persists the link and search entries before the code-based values
            // below are added.
            await unitOfWork.SaveChangesAsync();

            if (!patient.Code.IsNullOrWhiteSpace())
            {
                // An id not given is made again from the final code, suffix included
                if (input.PlatformUniqueId.IsNullOrWhiteSpace())
                {
                    patient.PlatformUniqueId = new PacsIdentifierGenerator(patient.Code).HashPatient();
                }

                // Add patient.Code as search entry
                patient.AddSearchClusterEntry(GuidGenerator.Create(), patient.Code);
            }

            await Repository.UpdateAsync(patient);
            // The second save persists the recalculated platform id and the code search entry.
            await unitOfWork.SaveChangesAsync();

            // Commits; without it the requiresNew unit of work would not commit these writes.
            await unitOfWork.CompleteAsync();
            return ObjectMapper.Map<PatientEntity, PatientDto>(patient);
        }
        catch (Exception)
        {
            // Rolls back all writes of this unit of work, then rethrows the original exception
            // unchanged.
            await unitOfWork.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Keeps a platform id already given; otherwise hashes the code; if both are blank, uses a new
    /// random Guid string, so the id is never blank afterwards.
    /// </summary>
    private static void SetPlatformUniqueId(PatientEntity patient)
    {
        if (patient.PlatformUniqueId.IsNullOrWhiteSpace() && !patient.Code.IsNullOrWhiteSpace())
        {
            patient.PlatformUniqueId = new PacsIdentifierGenerator(patient.Code).HashPatient();
        }

        if (patient.PlatformUniqueId.IsNullOrWhiteSpace())
            patient.PlatformUniqueId = Guid.NewGuid().ToString();
    }

    public override async Task<PatientDto> UpdateAsync(Guid id, CreateUpdatePatientDto input)
    {
        // GetAsync throws when the id does not exist, so nothing below runs for a missing patient.
        var patient = await Repository.GetAsync(id);
        // The login user is found by the code it has now: the update may change it.
        var storedCode = patient.Code;

        // Dont clear patient.Code if null
        if (input.Code.IsNullOrWhiteSpace()) input.Code = patient.Code;

        // The patient stores no password: a blank one leaves the login user's password as it is
        if (input.Password.IsNullOrWhiteSpace()) input.Password = patient.Password;

        // Update patient entity first
        var result = await base.UpdateAsync(id, input);

        // Clear stale search entries and rebuild search cluster
        patient.CleanSearchCluster();

        // Rebuild complete search cluster with updated values
        patient.AddSearchClusterEntry(GuidGenerator.Create(), $"{input.FirstName} {input.LastName}");
        // The rebuild follows the same rules as create, so a patient edited here is found by the
        // same kinds of values.
        patient.AddSearchClusterEntry(GuidGenerator.Create(), input.SecondaryLanguageName);

        if (!string.IsNullOrWhiteSpace(input.IdentityTypeValue))
        {
            patient.AddSearchClusterEntry(GuidGenerator.Create(), input.IdentityTypeValue);
        }

        // Only the first contact entry of each type is indexed, as in create.
        if (!string.IsNullOrWhiteSpace(input.PatientContactInfoDto.FirstOrDefault(x => x.ContactInfoId == ContactInfo.MobilePhone)?.Value))
        {
            patient.AddSearchClusterEntry(GuidGenerator.Create(), input.PatientContactInfoDto.FirstOrDefault(x => x.ContactInfoId == ContactInfo.MobilePhone)?.Value);
        }

        if (!string.IsNullOrWhiteSpace(input.PatientContactInfoDto.FirstOrDefault(x => x.ContactInfoId == ContactInfo.HomePhone)?.Value))
        {
            patient.AddSearchClusterEntry(GuidGenerator.Create(), input.PatientContactInfoDto.FirstOrDefault(x => x.ContactInfoId == ContactInfo.HomePhone)?.Value);
        }

        if (!string.IsNullOrWhiteSpace(input.PatientContactInfoDto.FirstOrDefault(x => x.ContactInfoId == ContactInfo.Fax)?.Value))
        {
            patient.AddSearchClusterEntry(GuidGenerator.Create(), input.PatientContactInfoDto.FirstOrDefault(x => x.ContactInfoId == ContactInfo.Fax)?.Value);
        }

        if (!string.IsNullOrWhiteSpace(input.PatientContactInfoDto.FirstOrDefault(x => x.ContactInfoId == ContactInfo.Email)?.Value))
        {
            patient.AddSearchClusterEntry(GuidGenerator.Create(), input.PatientContactInfoDto.FirstOrDefault(x => x.ContactInfoId == ContactInfo.Email)?.Value);
        }

        // Sync the linked identity user
        await EmitEntityChangedEventAsync(patient, storedCode);

        // Returns the DTO that the base update produced, before the search cluster was rebuilt and
        // the user was synced.
        return result;
    }

    /// <summary>
    /// First throws when no patient matches, unlike GetEntityByIdAsync, which returns null.
    /// Address, title and identity type are loaded here because the output DTO maps them.
    /// </summary>
    public override async Task<PatientDto> GetAsync(Guid id)
    {
        var repo = await Repository.WithDetailsAsync(x => x.PatientContactInfo, x => x.PatientSearchCluster, x => x.Address, x => x.Title, x => x.IdentityType);

        var patient = repo.First(x => x.Id == id);

        return MapToGetOutputDto(patient);
    }

    /// <summary>
    /// Builds the edit DTO by hand with no password, so saving the form unchanged makes UpdateAsync
    /// keep the stored password. Title and IdentityType are read without null checks and must be
    /// present. Nationality and Address may be absent and then leave their fields null.
    /// </summary>
    public async Task<CreateUpdatePatientDto> GetForUpdateAsync(Guid id)
    {
        var repo = await Repository.WithDetailsAsync(x => x.PatientContactInfo, x => x.PatientSearchCluster);

        var patient = repo.First(x => x.Id == id);
        var createUpdatePatient = new CreateUpdatePatientDto()
        {
            IsActive = patient.IsActive,
            PlatformUniqueId = patient.PlatformUniqueId,
            FirstName = patient.FirstName,
            LastName = patient.LastName,
            SecondaryLanguageName = patient.SecondaryLanguageName,
            Gender = patient.Gender,
            DateOfBirth = patient.DateOfBirth,
            IsVip = patient.IsVip,
            VipComment = patient.VipComment,
            Notes = patient.Notes,
            PatientContactInfoDto = patient.PatientContactInfo.Select(x => new PatientContactInfoDto() { ContactInfoId = x.ContactInfoId, Value = x.Value }).ToList(),
            NationalityId = patient.Nationality?.NationalityId,
            NationalityName = patient.Nationality?.NationalityName,
            LinkedUserId = patient.LinkedUserId,
            TitleId = patient.Title.TitleId,
            TitleName = patient.Title.TitleName,
            MiddleName = patient.MiddleName,
            IdentityTypeId = patient.IdentityType.IdentityTypeId,
            IdentityTypeName = patient.IdentityType.IdentityTypeName,
            IdentityTypeValue = patient.IdentityType.IdentityTypeValue,
            RegionId = patient.Address?.RegionId,
            RegionName = patient.Address?.RegionName,
            CityName = patient.Address?.CityName,
            StateName = patient.Address?.StateName,
            CountryName = patient.Address?.CountryName,
            Weight = patient.Weight,
            Height = patient.Height
        };

        return createUpdatePatient;
    }


    /// <summary>
    /// Matches a case-insensitive substring against any search-cluster value and returns at most 50
    /// results. The display name joins first, middle and last name with spaces, so an empty middle
    /// name gives two spaces.
    /// </summary>
    public async Task<List<AutoCompleteResultDto>> SearchAutoComplete(string input)
    {
        var repo = await Repository.WithDetailsAsync(x => x.PatientSearchCluster);
        return repo.Where(x => x.PatientSearchCluster.Any(m => m.Value.ToLower().Contains(input.ToLower())))
                       .Select(x => new AutoCompleteResultDto { DisplayValue = $"{x.FirstName} {x.MiddleName} {x.LastName}", Id = x.Id }).Take(50).ToList();
    }
    /// <summary>
    /// Compares mobile and home phone values by trimmed, case-insensitive equality and returns
    /// every matching patient id.
    /// </summary>
    public async Task<List<Guid>> GetPatientIdsWithMobileAsync(string input)
    {
        var repo = await Repository.WithDetailsAsync(x => x.PatientContactInfo);
        return repo.Where(x => x.PatientContactInfo.Any(m => (m.ContactInfoId == ContactInfo.MobilePhone || m.ContactInfoId == ContactInfo.HomePhone) && m.Value.ToLower().Trim() == input.ToLower().Trim())).Select(x => x.Id).ToList();
    }

    /// <summary>
    /// No update call follows, so the changed state is saved only through the surrounding unit of
    /// work's change tracking.
    /// </summary>
    public async Task ActivateAsync(Guid id)
    {
        var entity = await Repository.GetAsync(id);
        entity.Activate();
    }

    /// <summary>
    /// As with activation, the change depends on the surrounding unit of work to be saved.
    /// </summary>
    public async Task DeactivateAsync(Guid id)
    {
        var entity = await Repository.GetAsync(id);
        entity.DeActivate();
    }

    /// <summary>
    /// After updating only the weight, reloads through GetAsync so the result includes address,
    /// title and identity type.
    /// </summary>
    public async Task<PatientDto> UpdateWeightAsync(Guid id, UpdatePatientWeightDto input)
    {
        var patientEntity = await Repository.GetAsync(id);
        patientEntity.Weight = input.Weight;
        await Repository.UpdateAsync(patientEntity);
        return await GetAsync(id);
    }

    private async Task<IdentityUserDto> EmitEntityCreatedEventAsync(PatientEntity patientEntity)
    {
        var userAppService = LazyServiceProvider.LazyGetRequiredService<IIdentityUserAppService>();
        var user = await userAppService.CreateAsync(new IdentityUserCreateDto()
        {
            Email = patientEntity.PatientContactInfo.FirstOrDefault(x => x.ContactInfoId == ContactInfo.Email)?.Value ?? patientEntity.Code + "@local.local",
            Name = $"{patientEntity.FirstName} {patientEntity.MiddleName} {patientEntity.LastName}",
            UserName = patientEntity.Code,
            Password = patientEntity.Password,
            PhoneNumber = patientEntity.PatientContactInfo.FirstOrDefault(x => x.ContactInfoId == ContactInfo.MobilePhone)?.Value ?? string.Empty,
            RoleNames = new[] { "Patient" },
            Surname = string.Empty,
            IsActive = patientEntity.IsActive
        });

        return user;
    }

    /// <summary>
    /// The user is looked up by storedCode because patientEntity.Code may already hold the new
    /// username, which is then written to the user.
    /// </summary>
    private async Task EmitEntityChangedEventAsync(PatientEntity patientEntity, string storedCode)
    {
        var userAppService = LazyServiceProvider.LazyGetRequiredService<IIdentityUserAppService>();

        var user = await userAppService.FindByUsernameAsync(storedCode);

        await userAppService.UpdateAsync(user.Id, new IdentityUserUpdateDto()
        {
            Email = patientEntity.PatientContactInfo.FirstOrDefault(x => x.ContactInfoId == ContactInfo.Email)?.Value ?? patientEntity.Code + "@local.local",
            Name = $"{patientEntity.FirstName} {patientEntity.MiddleName} {patientEntity.LastName}",
            UserName = patientEntity.Code,
            Password = patientEntity.Password,
            PhoneNumber = patientEntity.PatientContactInfo.FirstOrDefault(x => x.ContactInfoId == ContactInfo.MobilePhone)?.Value ?? string.Empty,
            RoleNames = new[] { "Patient" },
            Surname = string.Empty,
            IsActive = patientEntity.IsActive
        });
    }

    /// <summary>
    /// Exports patients to Excel using streaming approach (handles millions of records)
    /// </summary>
    public async Task<IRemoteStreamContent> ExportAsync(GetPatientListDto input)
    {
        // Export is built from the filter values alone, apart from the paging used by the list
        // query.
        Logger.LogInformation("Starting streaming export with new PostgreSQL approach");

        try
        {
            // Convert DTO to streaming filters
            var filters = ConvertToStreamingFilters(input);

            // Get approximate count for header
            var estimatedCount = await StreamingService.GetEstimatedCountAsync(filters);
            // The estimate is also passed to the Excel writer as its expected row count.
            Logger.LogInformation("Estimated {EstimatedCount:N0} records for export", estimatedCount);

            // Stream data using cursor-based pagination
            var patientStream = StreamingService.StreamPatientsAsync(filters);

            // Write to Excel with streaming (constant memory)
            var excelStream = await ExcelWriter.WriteToStreamAsync(patientStream, estimatedCount);

            // Create file name with timestamp
            var fileName = $"Patients_Export_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx";

            // Bytes are divided by 1024 twice, so 5,242,880 bytes logs as 5.0 MB.
            Logger.LogInformation("Streaming export completed - File size: {FileSize:F1} MB", excelStream.Length / 1024.0 / 1024.0);

            return new RemoteStreamContent(excelStream, fileName);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Streaming export failed");
            // Any failure is logged with its stack trace and then surfaced to the caller only as a
            // user-facing message holding the original message text.
            throw new UserFriendlyException($"Export failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Converts GetPatientListDto to PatientStreamingFilters
    /// </summary>
    private PatientStreamingFilters ConvertToStreamingFilters(GetPatientListDto input)
    {
        // Gender 0 and IsVip false become null, so the streaming service applies no condition for
        // them, as in CreateFilteredQueryAsync. LastProcessedId carries the position reached by
        // cursor-based paging.
        return new PatientStreamingFilters
        {
            Name = input.Name,
            PhoneNumber = input.PhoneNumber,
            Age = input.Age,
            PlatformUniqueId = input.PlatformUniqueId,
            Code = input.Code,
            Gender = input.Gender > 0 ? input.Gender : null,
            IsVip = input.IsVip ? true : null,
            LastProcessedId = input.LastProcessedId
        };
    }
}
