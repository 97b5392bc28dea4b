/*
 * Builds or updates a ReferringPhysicianEntity from a CreateUpdateReferringPhysicianDto. The
 * one-argument Map constructs a new entity with a freshly generated id and fills in the coverage
 * plan and responsible-sales value objects. It keeps the linked and assigned user ids only when
 * the local user store holds those users, and adds the contact entries that are not blank. The
 * two-argument Map copies the scalar fields onto an existing entity and stores that entity in a
 * field. It then calls the one-argument Map, which sees the field and reuses the entity instead of
 * constructing a new one.
 */
using System.Collections.Generic;
using Melteria.UserManagement.ReferringPhysician;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.ObjectMapping;
using Melteria.UserManagement.UserStorage;
using System;
using Volo.Abp.Threading;


namespace Melteria.UserManagement.AutoMapper.ReferringPhysician;

public class CreateUpdateReferringPhysicianDtoReferringPhysicianEntityMapper(
    IRepository<LocalUserEntity, Guid> userStorageRepository,
    IObjectMapper objectMapper,
    IGuidGenerator guidGenerator)
    : IObjectMapper<CreateUpdateReferringPhysicianDto, ReferringPhysicianEntity>, ITransientDependency
{
    protected readonly IObjectMapper ObjectMapper = objectMapper;
    private readonly IGuidGenerator GuidGenerator = guidGenerator;
    private readonly IRepository<LocalUserEntity, Guid> UserStorageRepository = userStorageRepository;
    /// <summary>
    /// Only the two-argument Map sets this field; while it is null, the one-argument Map creates a
    /// new entity. Once set, it stays set for the life of this instance, so later one-argument
    /// calls reuse the same entity.
    /// </summary>
    private ReferringPhysicianEntity ReferringPhysicianEntity;
    public ReferringPhysicianEntity Map(CreateUpdateReferringPhysicianDto source)
    {
        // A null DTO part stays null rather than becoming an empty value object. These two values
        // reach only a newly constructed entity, because a reused one already got them from the
        // two-argument Map.
        var coveragePlan = source.CoveragePlan == null ? null :
            ReferringPhysicianCoveragePlanValueObject.Create(
                source.CoveragePlan.ProviderId,
                source.CoveragePlan.ProviderName,
                source.CoveragePlan.CoveragePlanId,
                source.CoveragePlan.CoveragePlanName);

        var responsibleSales = source.ResponsibleSales == null ? null :
            ReferringPhysicianResponsibleSalesValueObject.Create(
                source.ResponsibleSales.UserId,
                source.ResponsibleSales.UserFullName);

        // Precondition: source.Address must be non-null when a new entity is built, since its
        // members are read directly here.
        var referringPhysician = ReferringPhysicianEntity ?? new ReferringPhysicianEntity(GuidGenerator.Create()
            , source.ReferringPhysicianName
            , source.SecondaryLanguageName
            , source.CommissionTypeId
            , source.CommissionValue
            , source.Speciality
            , source.Password
            , source.Notes
            , source.Address.RegionId
            , source.Address.RegionName
            , source.Address.StateName
            , source.Address.CityName
            , source.Address.CountryName
            , source.PatientPriority
            , source.PortalLoginAccess
            , source.PortalLoginPassword
            , source.ERPCode
            , source.SkipNotification
            , source.MarkPatientsAsVip,
            true,
            coveragePlan,
            responsibleSales);

        // Each lookup blocks on the async repository call. An id with no matching user in the
        // local store becomes null; for example, a LinkedUserId that points to no local user ends
        // up null. On the update path this check also replaces the AssignedUserId copied earlier.
        referringPhysician.LinkedUserId = AsyncHelper.RunSync(() => UserStorageRepository.FindAsync(x => x.Id == source.LinkedUserId)) is null ? null : source.LinkedUserId;
        referringPhysician.AssignedUserId = AsyncHelper.RunSync(() => UserStorageRepository.FindAsync(x => x.Id == source.AssignedUserId)) is null ? null : source.AssignedUserId;

        // Contact entries are mapped to entities only so that ContactInfoId and Value can be read.
        // Each non-blank entry is then added through AddContactInfo with a new id, so an entry
        // whose Value is "  " is skipped.
        ObjectMapper.Map<List<ReferringPhysicianContactInfoDto>, List<ReferringPhysicianContactInfoEntity>>(source.ReferringPhysicianContactInfoDto)
            .ForEach(x =>
            {
                if (!string.IsNullOrWhiteSpace(x.Value))
                {
                    referringPhysician.AddContactInfo(GuidGenerator.Create(), x.ContactInfoId, x.Value);
                }
            });

        return referringPhysician;
    }

    public ReferringPhysicianEntity Map(CreateUpdateReferringPhysicianDto source, ReferringPhysicianEntity destination)
    {
        destination.ReferringPhysicianName = source.ReferringPhysicianName;
        destination.SecondaryLanguageName = source.SecondaryLanguageName;

        destination.CommissionTypeId = source.CommissionTypeId;
        destination.CommissionValue = source.CommissionValue;
        destination.Speciality = source.Speciality;
        destination.Password = source.Password;
        destination.Notes = source.Notes;

        destination.AssignedUserId = source.AssignedUserId;

        destination.Address = ReferringPhysicianAddressValueObject.Create(source.Address.RegionId
            , source.Address.RegionName
            , source.Address.CityName
            , source.Address.StateName
            , source.Address.CountryName);

        destination.PatientPriority = source.PatientPriority;
        destination.PortalLoginAccess = source.PortalLoginAccess;
        destination.PortalLoginPassword = source.PortalLoginPassword;
        destination.ERPCode = source.ERPCode;
        destination.SkipNotification = source.SkipNotification;
        destination.MarkPatientsAsVip = source.MarkPatientsAsVip;

        destination.CoveragePlan = source.CoveragePlan == null ? null :
            ReferringPhysicianCoveragePlanValueObject.Create(
                source.CoveragePlan.ProviderId,
                source.CoveragePlan.ProviderName,
                source.CoveragePlan.CoveragePlanId,
                source.CoveragePlan.CoveragePlanName);

        destination.ResponsibleSales = source.ResponsibleSales == null ? null :
            ReferringPhysicianResponsibleSalesValueObject.Create(
                source.ResponsibleSales.UserId,
                source.ResponsibleSales.UserFullName);

        // The field must be set before Map(source) runs; otherwise a new entity with a new id
        // would be returned instead of the updated destination.
        ReferringPhysicianEntity = destination;
        return Map(source);
    }
}
