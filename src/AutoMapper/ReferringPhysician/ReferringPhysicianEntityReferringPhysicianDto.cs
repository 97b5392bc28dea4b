/*
 * Maps a ReferringPhysicianEntity to a ReferringPhysicianDto field by field, rebuilding the
 * address, coverage plan and responsible-sales parts as DTOs. Contact info is handed to the
 * injected object mapper. The assigned and linked users are loaded from the local user repository
 * by blocking on its async lookup, then mapped to UserStorageDto. The two-argument Map discards
 * the destination and returns a new DTO.
 */
using System;
using System.Collections.Generic;
using Melteria.Masterdata.Shared;
using Melteria.UserManagement.ReferringPhysician;
using Melteria.UserManagement.UserStorage;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Threading;

namespace Melteria.UserManagement.AutoMapper.ReferringPhysician;

public class ReferringPhysicianEntityReferringPhysicianDto(
    IRepository<LocalUserEntity, Guid> userStorageRepository,
    IObjectMapper objectMapper)
    : IObjectMapper<ReferringPhysicianEntity, ReferringPhysicianDto>, ITransientDependency
{
    private readonly IRepository<LocalUserEntity, Guid> UserStorageRepository = userStorageRepository;
    private readonly IObjectMapper ObjectMapper = objectMapper;

    public ReferringPhysicianDto Map(ReferringPhysicianEntity source)
    {
        // A null or Guid.Empty user id skips the lookup and leaves the matching user property
        // null. Any other id triggers one synchronous repository query, so mapping a list can cost
        // up to two queries per entity. Null coverage plan and responsible-sales parts stay null
        // instead of becoming empty DTOs.
        var referringPhysician = new ReferringPhysicianDto
        {
            Code = source.Code,
            CommissionTypeId = source.CommissionTypeId,
            CommissionValue = source.CommissionValue,
            CreationTime = source.CreationTime,
            CreatorId = source.CreatorId,
            DeleterId = source.DeleterId,
            DeletionTime = source.DeletionTime,
            Id = source.Id,
            IsActive = source.IsActive,
            IsDeleted = source.IsDeleted,
            LastModificationTime = source.LastModificationTime,
            LastModifierId = source.LastModifierId,
            LinkedUserId = source.LinkedUserId,
            Notes = source.Notes,
            Password = source.Password,
            ReferringPhysicianContactInfo = ObjectMapper.Map<ICollection<ReferringPhysicianContactInfoEntity>, ICollection<ReferringPhysicianContactInfoDto>>(source.ReferringPhysicianContactInfo),
            ReferringPhysicianName = source.ReferringPhysicianName,
            SecondaryLanguageName = source.SecondaryLanguageName,
            Speciality = source.Speciality,
            TenantId = source.TenantId,
            AssignedUserId = source.AssignedUserId,
            AssignedUser = source.AssignedUserId == null || source.AssignedUserId == Guid.Empty ? null :
                    ObjectMapper.Map<LocalUserEntity, UserStorageDto>(AsyncHelper.RunSync(() =>
                        UserStorageRepository.FindAsync(x => x.Id == source.AssignedUserId))),
            LinkedUser = source.LinkedUserId == null
                    || source.LinkedUserId == Guid.Empty ? null :
                    ObjectMapper.Map<LocalUserEntity,UserStorageDto>(AsyncHelper.RunSync(() =>
                        UserStorageRepository.FindAsync(x => x.Id == source.LinkedUserId))),

            Address = new AddressDto(source.Address.RegionId,
            source.Address.RegionName,
            source.Address.CityName,
            source.Address.StateName,
            source.Address.CountryName),

            PatientPriority = source.PatientPriority,
            PortalLoginAccess = source.PortalLoginAccess,
            PortalLoginPassword = source.PortalLoginPassword,
            ERPCode = source.ERPCode,
            SkipNotification = source.SkipNotification,
            MarkPatientsAsVip = source.MarkPatientsAsVip,

            CoveragePlan = source.CoveragePlan == null ? null : new ReferringPhysicianCoveragePlanDto
            {
                ProviderId = source.CoveragePlan.ProviderId,
                ProviderName = source.CoveragePlan.ProviderName,
                CoveragePlanId = source.CoveragePlan.CoveragePlanId,
                CoveragePlanName = source.CoveragePlan.CoveragePlanName
            },

            ResponsibleSales = source.ResponsibleSales == null ? null : new ReferringPhysicianResponsibleSales
            {
                UserId = source.ResponsibleSales.UserId,
                UserFullName = source.ResponsibleSales.UserFullName
            }
        };

        return referringPhysician;
    }

    /// <summary>
    /// Nothing already in destination is kept, so callers must use the returned instance.
    /// </summary>
    public ReferringPhysicianDto Map(ReferringPhysicianEntity source, ReferringPhysicianDto destination)
        => Map(source);
}
