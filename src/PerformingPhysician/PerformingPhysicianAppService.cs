/*
 * Keeps performing-physician records through ABP's generic CRUD service and keeps a matching
 * identity login user in step with each record. CreateAsync and UpdateAsync map the input DTO onto
 * the entity, rebuild its search-cluster strings (names plus non-blank contact numbers), validate
 * and attach modality-group and service calculation groups, then create or update the identity
 * user with the "PerformingPhysician" role. Reads and the autocomplete search load contact info
 * and search-cluster details through WithDetailsAsync. UpdateAsync must capture the stored user
 * name before the base update runs, because the identity user is looked up by that name
 * afterwards.
 */
using Melteria.UserManagement.UserStorage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using Melteria.Masterdata.PagedResultToSelectTwo;
using Volo.Abp;

namespace Melteria.UserManagement.PerformingPhysician;
/// <summary>
/// The repository argument goes to the base CRUD service as Repository; the other two arguments are
/// kept in the fields below.
/// </summary>
public class PerformingPhysicianAppService(
    IRepository<PerformingPhysicianEntity, Guid> repository
    , IRepository<LocalUserEntity, Guid> userStorageRepository
    , IHashFunction hashFunction) : 
    CrudAppService<PerformingPhysicianEntity, PerformingPhysicianDto, Guid, GetPerformingPhysicianListDto, CreateUpdatePerformingPhysicianDto, CreateUpdatePerformingPhysicianDto>(repository)
    , IPerformingPhysicianAppService
{
    /// <summary>
    /// Held as a read-only repository and used only in CreateAsync, to test whether a local user
    /// already has the new physician's code as its user name.
    /// </summary>
    private readonly IReadOnlyRepository<LocalUserEntity, Guid> LocalUserRepository = userStorageRepository;
    private readonly IHashFunction HashFunction = hashFunction;

    /// <summary>
    /// The base GetListAsync calls this to build the query it then sorts and pages. Blank filters
    /// are skipped. Name is a case-insensitive substring match made by lowering both sides, so
    /// "ali" matches "Alina". Code must match exactly.
    /// </summary>
    protected async override Task<IQueryable<PerformingPhysicianEntity>> CreateFilteredQueryAsync(GetPerformingPhysicianListDto input)
    {
        var query = await Repository.WithDetailsAsync(
            x => x.PerformingPhysicianContactInfo,
            x => x.PerformingPhysicianSearchCluster);
        query = query.WhereIf(!string.IsNullOrWhiteSpace(input.Name), x => x.PerformingPhysicianName.ToLower().Contains(input.Name.ToLower()))
        .WhereIf(!string.IsNullOrWhiteSpace(input.Code), x => x.Code == input.Code);

        return query;
    }

    /// <summary>
    /// The base update and delete flows use this lookup. It returns null when no row has the id,
    /// whereas GetAsync below throws.
    /// </summary>
    protected async override Task<PerformingPhysicianEntity> GetEntityByIdAsync(Guid id)
    {
        var repo = await Repository.WithDetailsAsync(
            x => x.PerformingPhysicianSearchCluster,
            x => x.PerformingPhysicianContactInfo);
        return repo.Where(x => x.Id == id).FirstOrDefault();
    }

    public override async Task<PerformingPhysicianDto> CreateAsync(CreateUpdatePerformingPhysicianDto input)
    {
        // Mapping and the tenant id come first, so the row is inserted under the caller's tenant.
        var entity = ObjectMapper.Map<CreateUpdatePerformingPhysicianDto, PerformingPhysicianEntity>(input);
        TryToSetTenantId(entity);

        // autoSave true writes the row at once, before the user-name clash check below.
        var performingPhysicianEntity = await Repository.InsertAsync(entity, true);

        // If a local user already has a user name equal to the code, the code gets a random suffix
        // between 99 and 998 (Next's upper bound is exclusive). For example, "DR01" becomes
        // "DR01_417". UserName is set to the same value so the identity user is created under the
        // suffixed name.
        if (await LocalUserRepository.AnyAsync(x => x.UserName == performingPhysicianEntity.Code))
        {
            var random = new Random();
            performingPhysicianEntity.Code = $"{performingPhysicianEntity.Code}_{random.Next(99, 999)}";
            performingPhysicianEntity.UserName = performingPhysicianEntity.Code;
            // autoSave false leaves this change to be written with the rest of the unit of work.
            await Repository.UpdateAsync(performingPhysicianEntity, false);
        }

        // Both names are added as search entries without a blank check, unlike the contact values
        // that follow.
        performingPhysicianEntity.AddSearchClusterEntry(GuidGenerator.Create(), input.PerformingPhysicianName);

        performingPhysicianEntity.AddSearchClusterEntry(GuidGenerator.Create(), input.SecondaryLanguageName);

        // Only the first contact entry of each type counts. A missing entry yields null through
        // ?., and IsNullOrWhiteSpace treats null as blank, so no entry is added. The four blocks
        // add Mobile, Phone, LandLine and Fax in that order.
        if (!string.IsNullOrWhiteSpace(input.PerformingPhysicianContactInfoDto
            .Where(x => x.ContactInfoId == ContactInfo.Mobile).FirstOrDefault()?
            .Value))
        {
            performingPhysicianEntity.AddSearchClusterEntry(GuidGenerator.Create(), input.PerformingPhysicianContactInfoDto
            .Where(x => x.ContactInfoId == ContactInfo.Mobile).FirstOrDefault()?
                .Value);
        }

        if (!string.IsNullOrWhiteSpace(input.PerformingPhysicianContactInfoDto
            .Where(x => x.ContactInfoId == ContactInfo.Phone).FirstOrDefault()?
            .Value))
        {
            performingPhysicianEntity.AddSearchClusterEntry(GuidGenerator.Create(), input.PerformingPhysicianContactInfoDto
            .Where(x => x.ContactInfoId == ContactInfo.Phone).FirstOrDefault()?
                .Value);
        }

        if (!string.IsNullOrWhiteSpace(input.PerformingPhysicianContactInfoDto
            .Where(x => x.ContactInfoId == ContactInfo.LandLine).FirstOrDefault()?
            .Value))
        {
            performingPhysicianEntity.AddSearchClusterEntry(GuidGenerator.Create(), input.PerformingPhysicianContactInfoDto
            .Where(x => x.ContactInfoId == ContactInfo.LandLine).FirstOrDefault()?
                .Value);
        }

        if (!string.IsNullOrWhiteSpace(input.PerformingPhysicianContactInfoDto
            .Where(x => x.ContactInfoId == ContactInfo.Fax).FirstOrDefault()?
            .Value))
        {
            performingPhysicianEntity.AddSearchClusterEntry(GuidGenerator.Create(), input.PerformingPhysicianContactInfoDto
            .Where(x => x.ContactInfoId == ContactInfo.Fax).FirstOrDefault()?
                .Value);
        }

        // The identity user is built from the entity as it stands here, including any suffixed
        // UserName. Its Id is then linked back to the physician.
        var user = await EmitEntityCreatedEventAsync(performingPhysicianEntity);
        performingPhysicianEntity.SetLinkedUser(user.Id);

        // The duplicate check spans all calculation groups together. If group A holds {id1 "CT"}
        // and group B holds {id1 "CT", id2 "MR"}, duplicates is ["CT"] and the request fails with
        // "Duplicate modality groups found: CT", logged at Warning level.
        if (input.PerformingPhysicianModalityGroups != null && input.PerformingPhysicianModalityGroups.Any())
        {
            var duplicates = input.PerformingPhysicianModalityGroups?
                .SelectMany(x => x.ModalityGroups)           // flatten all modality groups
                .GroupBy(x => x.Id)                          // group by ModalityGroupId
                .Where(g => g.Count() > 1)                   // keep only duplicates
                .Select(g => g.First().Name)                  // pick name
                .ToList();

            if (duplicates.Any())
            {
                throw new UserFriendlyException(
                    $"Duplicate modality groups found: {string.Join(", ", duplicates)}",
                    null,
                    null,
                    null,
                    Microsoft.Extensions.Logging.LogLevel.Warning
                );
            }

            // Each input group becomes one calculation entity carrying its CalculatedValue and
            // IsPercentage flag. Its child value objects take that entity's Id, so the parent is
            // created before its children.
            var performingPhysicianModalityGroupCalculationEntity = input.PerformingPhysicianModalityGroups?
                .Select(modalityGroups =>
                {
                    var performingPhysicianModalityGroupEntity =
                        PerformingPhysicianModalityGroupCalculationEntity.Create(
                            performingPhysicianEntity.Id,
                            modalityGroups.CalculatedValue,
                            modalityGroups.IsPercentage);

                    var modalityGroupValueObjects = modalityGroups.ModalityGroups
                        .Select(modalityGroup => ModalityGroupValueObject.Create(
                            performingPhysicianModalityGroupEntity.Id,
                            modalityGroup.Id,
                            modalityGroup.Name))
                        .ToList();

                    performingPhysicianModalityGroupEntity.AddModalityGroups(modalityGroupValueObjects);

                    return performingPhysicianModalityGroupEntity;
                })
                .ToList();

            performingPhysicianEntity.AddModalityGroups(performingPhysicianModalityGroupCalculationEntity);
        }

        // Services go through the same steps as modality groups: a cross-group duplicate check by
        // service Id, then one calculation entity per input group with ServiceValueObject
        // children.
        if (input.PerformingPhysicianServices != null && input.PerformingPhysicianServices.Any())
        {
            var duplicates = input.PerformingPhysicianServices?
                .SelectMany(x => x.Services)           // flatten all services
                .GroupBy(x => x.Id)                          // group by ServiceId
                .Where(g => g.Count() > 1)                   // keep only duplicates
                .Select(g => g.First().Name)                  // pick name
                .ToList();

            if (duplicates.Any())
            {
                throw new UserFriendlyException(
                    $"Duplicate services found: {string.Join(", ", duplicates)}",
                    null,
                    null,
                    null,
                    Microsoft.Extensions.Logging.LogLevel.Warning
                );
            }

            var performingPhysicianServiceCalculationEntity = input.PerformingPhysicianServices?
                .Select(services =>
                {
                    var performingPhysicianServiceEntity =
                        PerformingPhysicianServiceCalculationEntity.Create(
                            performingPhysicianEntity.Id,
                            services.CalculatedValue,
                            services.IsPercentage);

                    var serviceValueObjects = services.Services
                        .Select(service => ServiceValueObject.Create(
                            performingPhysicianServiceEntity.Id,
                            service.Id,
                            service.Name))
                        .ToList();

                    performingPhysicianServiceEntity.AddServices(serviceValueObjects);

                    return performingPhysicianServiceEntity;
                })
                .ToList();

            performingPhysicianEntity.AddServices(performingPhysicianServiceCalculationEntity);
        }

        // The returned DTO reflects the entity after the suffixing, search entries, linked user
        // and calculation groups have been applied.
        return ObjectMapper.Map<PerformingPhysicianEntity, PerformingPhysicianDto>(performingPhysicianEntity);
    }

    public override async Task<PerformingPhysicianDto> UpdateAsync(Guid id, CreateUpdatePerformingPhysicianDto input)
    {
        var performingPhysician = await Repository.GetAsync(id);
        // The login user is found by the user name it has now: the update may change it.
        var storedUserName = performingPhysician.UserName;

        // If UserName not provided, default to Code
        if (string.IsNullOrWhiteSpace(input.UserName))
        {
            input.UserName = performingPhysician.Code;
        }

        // If Email not provided, generate a fake one using Code
        if (string.IsNullOrWhiteSpace(input.Email))
        {
            input.Email = $"{performingPhysician.Code}@local.local";
        }

        // The base update maps the input onto the entity and saves it. Its returned DTO is
        // discarded, and the entity is read again so the steps below work on the updated state.
        await base.UpdateAsync(id, input);

        var performingPhysicianEntity = await Repository.GetAsync(id);

        // The search cluster is emptied and rebuilt from the input in the same order as in
        // CreateAsync, so old names or numbers stop matching in SearchAutoComplete.
        performingPhysicianEntity.CleanSearchCluster();

        performingPhysicianEntity.AddSearchClusterEntry(GuidGenerator.Create(), input.PerformingPhysicianName);

        performingPhysicianEntity.AddSearchClusterEntry(GuidGenerator.Create(), input.SecondaryLanguageName);

        if (!string.IsNullOrWhiteSpace(input.PerformingPhysicianContactInfoDto
            .Where(x => x.ContactInfoId == ContactInfo.Mobile).FirstOrDefault()?
            .Value))
        {
            performingPhysicianEntity.AddSearchClusterEntry(GuidGenerator.Create(), input.PerformingPhysicianContactInfoDto
            .Where(x => x.ContactInfoId == ContactInfo.Mobile).FirstOrDefault()?
                .Value);
        }

        if (!string.IsNullOrWhiteSpace(input.PerformingPhysicianContactInfoDto
            .Where(x => x.ContactInfoId == ContactInfo.Phone).FirstOrDefault()?
            .Value))
        {
            performingPhysicianEntity.AddSearchClusterEntry(GuidGenerator.Create(), input.PerformingPhysicianContactInfoDto
            .Where(x => x.ContactInfoId == ContactInfo.Phone).FirstOrDefault()?
                .Value);
        }

        if (!string.IsNullOrWhiteSpace(input.PerformingPhysicianContactInfoDto
            .Where(x => x.ContactInfoId == ContactInfo.LandLine).FirstOrDefault()?
            .Value))
        {
            performingPhysicianEntity.AddSearchClusterEntry(GuidGenerator.Create(), input.PerformingPhysicianContactInfoDto
            .Where(x => x.ContactInfoId == ContactInfo.LandLine).FirstOrDefault()?
                .Value);
        }

        if (!string.IsNullOrWhiteSpace(input.PerformingPhysicianContactInfoDto
            .Where(x => x.ContactInfoId == ContactInfo.Fax).FirstOrDefault()?
            .Value))
        {
            performingPhysicianEntity.AddSearchClusterEntry(GuidGenerator.Create(), input.PerformingPhysicianContactInfoDto
            .Where(x => x.ContactInfoId == ContactInfo.Fax).FirstOrDefault()?
                .Value);
        }

        // Unlike CreateAsync, a null or empty list here clears the existing modality groups
        // instead of leaving them alone.
        if (input.PerformingPhysicianModalityGroups != null && input.PerformingPhysicianModalityGroups.Any())
        {
            var duplicates = input.PerformingPhysicianModalityGroups?
                .SelectMany(x => x.ModalityGroups)           // flatten all modality groups
                .GroupBy(x => x.Id)                          // group by ModalityGroupId
                .Where(g => g.Count() > 1)                   // keep only duplicates
                .Select(g => g.First().Name)                  // pick name
                .ToList();

            if (duplicates.Any())
            {
                throw new UserFriendlyException(
                    $"Duplicate modality groups found: {string.Join(", ", duplicates)}",
                    null,
                    null,
                    null,
                    Microsoft.Extensions.Logging.LogLevel.Warning
                );
            }

            var performingPhysicianModalityGroupCalculationEntity = input.PerformingPhysicianModalityGroups?
                .Select(modalityGroups =>
                {
                    var performingPhysicianModalityGroupEntity =
                        PerformingPhysicianModalityGroupCalculationEntity.Create(
                            performingPhysicianEntity.Id,
                            modalityGroups.CalculatedValue,
                            modalityGroups.IsPercentage);

                    var modalityGroupValueObjects = modalityGroups.ModalityGroups
                        .Select(modalityGroup => ModalityGroupValueObject.Create(
                            performingPhysicianModalityGroupEntity.Id,
                            modalityGroup.Id,
                            modalityGroup.Name))
                        .ToList();

                    performingPhysicianModalityGroupEntity.AddModalityGroups(modalityGroupValueObjects);

                    return performingPhysicianModalityGroupEntity;
                })
                .ToList();

            performingPhysicianEntity.AddModalityGroups(performingPhysicianModalityGroupCalculationEntity);
        }
        else
        {
            // If no modality groups are provided, clear them
            performingPhysicianEntity.ClearModalityGroups();
        }

        // Services follow the same rule: a non-empty list is validated and attached, and a null or
        // empty list clears the existing services.
        if (input.PerformingPhysicianServices != null && input.PerformingPhysicianServices.Any())
        {
            var duplicates = input.PerformingPhysicianServices?
                .SelectMany(x => x.Services)           // flatten all services
                .GroupBy(x => x.Id)                          // group by ServiceId
                .Where(g => g.Count() > 1)                   // keep only duplicates
                .Select(g => g.First().Name)                  // pick name
                .ToList();

            if (duplicates.Any())
            {
                throw new UserFriendlyException(
                    $"Duplicate services found: {string.Join(", ", duplicates)}",
                    null,
                    null,
                    null,
                    Microsoft.Extensions.Logging.LogLevel.Warning
                );
            }

            var performingPhysicianServiceCalculationEntity = input.PerformingPhysicianServices?
                .Select(services =>
                {
                    var performingPhysicianServiceEntity =
                        PerformingPhysicianServiceCalculationEntity.Create(
                            performingPhysicianEntity.Id,
                            services.CalculatedValue,
                            services.IsPercentage);

                    var serviceValueObjects = services.Services
                        .Select(service => ServiceValueObject.Create(
                            performingPhysicianServiceEntity.Id,
                            service.Id,
                            service.Name))
                        .ToList();

                    performingPhysicianServiceEntity.AddServices(serviceValueObjects);

                    return performingPhysicianServiceEntity;
                })
                .ToList();

            performingPhysicianEntity.AddServices(performingPhysicianServiceCalculationEntity);
        }
        else
        {
            // If no services are provided, clear them
            performingPhysicianEntity.ClearServices();
        }

        // Passing the pre-update user name lets the identity user be found even when this update
        // changed UserName.
        await EmitEntityChangedEventAsync(performingPhysicianEntity, storedUserName);
        return ObjectMapper.Map<PerformingPhysicianEntity, PerformingPhysicianDto>(performingPhysicianEntity);
    }

    /// <summary>
    /// A missing id raises EntityNotFoundException, which ABP reports as not found. The found
    /// entity is mapped with the base output mapping.
    /// </summary>
    public override async Task<PerformingPhysicianDto> GetAsync(Guid id)
    {
        var repo = await Repository.WithDetailsAsync(
            x => x.PerformingPhysicianContactInfo,
            x => x.PerformingPhysicianSearchCluster);
        var entity = repo.Where(x => x.Id == id).FirstOrDefault() ?? throw new EntityNotFoundException(typeof(PerformingPhysicianEntity), id);
        return MapToGetOutputDto(entity);
    }

    /// <summary>
    /// Matches the input as a case-insensitive substring of any search-cluster entry. Each
    /// physician appears at most once, with its name and Id. For example, "0555" finds a physician
    /// whose mobile entry is "0555123". An empty string is contained in every string, so it returns
    /// every physician that has at least one entry.
    /// </summary>
    public async Task<List<AutoCompleteResultDto>> SearchAutoComplete(string input)
    {
        var repo = await Repository.WithDetailsAsync(x => x.PerformingPhysicianSearchCluster);

        return repo.Where(x => x.PerformingPhysicianSearchCluster.Any(m => m.Value.ToLower().Contains(input.ToLower()))).Select(x => new AutoCompleteResultDto()
        {
            DisplayValue = x.PerformingPhysicianName,
            Id = x.Id
        }).ToList();
    }

    /// <summary>
    /// Lists every physician as an id/name pair with no filter on activity or any other field.
    /// </summary>
    public async Task<List<SelectTwoDto<Guid>>> GetSelectTwoListAsync()
    {
        var repo = await Repository.WithDetailsAsync(x => x.PerformingPhysicianSearchCluster);

        var list = repo.Select(
            c => new SelectTwoDto<Guid>(c.Id)
            {
                Text = c.PerformingPhysicianName
            }
        ).ToList();

        return list;
    }

    /// <summary>
    /// Uses the linked identity user's Id as the option value instead of the physician's Id, so
    /// physicians without a linked user are left out.
    /// </summary>
    public async Task<List<SelectTwoDto<Guid>>> GetSelectTwoListUserIdsAsync()
    {
        var repo = await Repository.WithDetailsAsync(x => x.PerformingPhysicianSearchCluster);

        var list = repo.Where(x => x.LinkedUserId != null).Select(
            c => new SelectTwoDto<Guid>(c.LinkedUserId.Value)
            {
                Text = c.PerformingPhysicianName
            }
        ).ToList();

        return list;
    }

    /// <summary>
    /// No explicit update call is made here. The change is left to the unit of work that tracks the
    /// loaded entity.
    /// </summary>
    public async Task ActivateAsync(Guid id)
    {
        var entity = await Repository.GetAsync(id);
        entity.Activate();
    }

    /// <summary>
    /// Mirrors ActivateAsync and likewise saves only through the unit of work. The linked identity
    /// user's IsActive is not changed here.
    /// </summary>
    public async Task DeactivateAsync(Guid id)
    {
        var entity = await Repository.GetAsync(id);
        entity.DeActivate();
    }

    /// <summary>
    /// Resolved lazily, so the identity service is only created when a user is actually created or
    /// updated.
    /// </summary>
    private async Task<IdentityUserDto> EmitEntityCreatedEventAsync(PerformingPhysicianEntity performingPhysicianEntity)
    {
        var userAppService = LazyServiceProvider.LazyGetRequiredService<IIdentityUserAppService>();

        // Name falls back to "" and the phone number to the first Mobile contact value or "". The
        // user always gets the single role "PerformingPhysician", and IsActive mirrors the
        // physician's flag.
        var user = await userAppService.CreateAsync(new IdentityUserCreateDto
        {
            Email = performingPhysicianEntity.Email,
            Name = performingPhysicianEntity.PerformingPhysicianName ?? "",
            UserName = performingPhysicianEntity.UserName,
            Password = performingPhysicianEntity.Password,
            PhoneNumber = performingPhysicianEntity.PerformingPhysicianContactInfo
            .Where(x => x.ContactInfoId == ContactInfo.Mobile)?.FirstOrDefault()?.Value ?? string.Empty,
            RoleNames = ["PerformingPhysician"],
            Surname = string.Empty,
            IsActive = performingPhysicianEntity.IsActive
        });

        return user;
    }

    /// <summary>
    /// The identity user is looked up by storedUserName, then overwritten with the same fields
    /// CreateAsync sets, including the role list and the entity's Password.
    /// </summary>
    private async Task EmitEntityChangedEventAsync(PerformingPhysicianEntity performingPhysicianEntity, string storedUserName)
    {
        var userAppService = LazyServiceProvider.LazyGetRequiredService<IIdentityUserAppService>();
        var user = await userAppService.FindByUsernameAsync(storedUserName);

        await userAppService.UpdateAsync(user.Id, new IdentityUserUpdateDto
        {
            Email = performingPhysicianEntity.Email,
            Name = performingPhysicianEntity.PerformingPhysicianName ?? "",
            UserName = performingPhysicianEntity.UserName,
            Password = performingPhysicianEntity.Password,
            PhoneNumber = performingPhysicianEntity.PerformingPhysicianContactInfo
            .Where(x => x.ContactInfoId == ContactInfo.Mobile)?.FirstOrDefault()?.Value ?? string.Empty,
            RoleNames = ["PerformingPhysician"],
            Surname = string.Empty,
            IsActive = performingPhysicianEntity.IsActive
        });
    }
}
