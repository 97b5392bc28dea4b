/*
 * Builds the read DTO for a performing physician. Scalar fields are copied straight across, and
 * contact info goes through the injected object mapper. The linked user is fetched synchronously
 * from the local user repository and mapped. Modality-group and service calculations are projected
 * by hand into nested DTO lists.
 */
using Melteria.UserManagement.PerformingPhysician;
using Melteria.UserManagement.UserStorage;
using System.Collections.Generic;
using System.Linq;
using Volo.Abp.DependencyInjection;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Threading;
using Volo.Abp.Domain.Repositories;
using System;

namespace Melteria.UserManagement.AutoMapper.PerformingPhysician;

public class PerformingPhysicianEntityPerformingPhysicianDto : IObjectMapper<PerformingPhysicianEntity, PerformingPhysicianDto>, ITransientDependency
{
    private readonly IRepository<LocalUserEntity, Guid> UserStorageRepository;
    private readonly IObjectMapper ObjectMapper;

    public PerformingPhysicianEntityPerformingPhysicianDto(IRepository<LocalUserEntity, Guid> userStorageRepository, IObjectMapper objectMapper)
    {
        UserStorageRepository = userStorageRepository;
        ObjectMapper = objectMapper;
    }
    public PerformingPhysicianDto Map(PerformingPhysicianEntity source)
    {
        // LinkedUser is null when LinkedUserId is null or Guid.Empty; otherwise the user with that
        // id is looked up and the result is passed to the object mapper.
        var destination = new PerformingPhysicianDto()
        {
            Code = source.Code,
            UserName = source.UserName,
            Email = source.Email,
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
            PerformingPhysicianContactInfo = ObjectMapper.Map<ICollection<PerformingPhysicianContactInfoEntity>, ICollection<PerformingPhysicianContactInfoDto>>(source.PerformingPhysicianContactInfo),
            PerformingPhysicianName = source.PerformingPhysicianName,
            SecondaryLanguageName = source.SecondaryLanguageName,
            Speciality = source.Speciality,
            TenantId = source.TenantId,
            LinkedUser = source.LinkedUserId == null || source.LinkedUserId == Guid.Empty ? null : ObjectMapper.Map<LocalUserEntity, UserStorageDto>(AsyncHelper.RunSync(() => UserStorageRepository.FindAsync(x => x.Id == source.LinkedUserId))),
        };

       // The list is created and assigned only when the entity has at least one modality-group
       // calculation; otherwise this method leaves the property unassigned.
       if(source.ModalityGroups != null && source.ModalityGroups.Any())
        {
            destination.PerformingPhysicianModalityGroups = new List<PerformingPhysicianModalityGroupCalculationDto>();
            foreach (var item in source.ModalityGroups)
                {
                    // Each calculation becomes one DTO carrying its value and percentage flag; its
                    // groups become id, name and owning-calculation-id entries, so a calculation
                    // with two groups yields one DTO with two ModalityGroupDto items.
                    var modalityGroupCalculation = new PerformingPhysicianModalityGroupCalculationDto
                        {
                            PerformingPhysicianId = item.PerformingPhysicianId,
                            CalculatedValue = item.CalculatedValue,
                            IsPercentage = item.IsPercentage,
                            ModalityGroups = item.ModalityGroups.Select(mg => new ModalityGroupDto
                            {
                                ModalityGroupCalculationId = mg.PerformingPhysicianModalityGroupCalculationId,
                                Id = mg.ModalityGroupId,
                                Name = mg.ModalityGroupName
                            }).ToList()
                        };
                    destination.PerformingPhysicianModalityGroups.Add(modalityGroupCalculation);
                }   
        }
        
       // Services follow the same rule: the list exists only for a non-null, non-empty collection,
       // with one DTO per calculation holding its projected services.
       if(source.Services != null && source.Services.Any())
       {
           destination.PerformingPhysicianServices = new List<PerformingPhysicianServiceCalculationDto>();
           foreach (var item in source.Services)
           {
               var serviceCalculation = new PerformingPhysicianServiceCalculationDto
               {
                   PerformingPhysicianId = item.PerformingPhysicianId,
                   CalculatedValue = item.CalculatedValue,
                   IsPercentage = item.IsPercentage,
                   Services = item.Services.Select(s => new ServiceDto
                   {
                       ServiceCalculationId = s.PerformingPhysicianServiceCalculationId,
                       Id = s.ServiceId,
                       Name = s.ServiceName
                   }).ToList()
               };
               destination.PerformingPhysicianServices.Add(serviceCalculation);
           }   
       }
        return destination;
    }
    public PerformingPhysicianDto Map(PerformingPhysicianEntity source, PerformingPhysicianDto destination)
    {
        // The passed destination is ignored and a new DTO is always returned.
        return Map(source);
    }
}
