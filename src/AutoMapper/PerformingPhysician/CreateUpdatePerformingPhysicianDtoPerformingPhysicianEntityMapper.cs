/*
 * Turns a create/update request into a performing-physician entity, following the same
 * store-then-delegate pattern as the patient mapper. The two-argument Map copies fields onto the
 * given entity and stores it. It then calls the one-argument Map, which builds a new active entity
 * only when none is stored. That call then validates the linked user against the local user
 * repository and adds the contact info.
 */
using System;
using System.Collections.Generic;
using AutoMapper;
using Melteria.UserManagement.PerformingPhysician;
using Melteria.UserManagement.UserStorage;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Guids;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Threading;

namespace Melteria.UserManagement.AutoMapper.PerformingPhysician;

public class CreateUpdatePerformingPhysicianDtoPerformingPhysicianEntityMapper
    : IObjectMapper<CreateUpdatePerformingPhysicianDto, PerformingPhysicianEntity>, ITransientDependency
{
    protected readonly IObjectMapper ObjectMapper;
    private readonly IGuidGenerator GuidGenerator;
    private readonly IRepository<LocalUserEntity, Guid> UserStorageRepository;
	/// <summary>
	/// Once the two-argument Map sets it, this entity is reused by every later one-argument call on
	/// this instance.
	/// </summary>
	private PerformingPhysicianEntity PerformingPhysicianEntity;

    public CreateUpdatePerformingPhysicianDtoPerformingPhysicianEntityMapper(
    IRepository<LocalUserEntity, Guid> userStorageRepository, IObjectMapper objectMapper, IGuidGenerator guidGenerator)
    {
        ObjectMapper = objectMapper;
        GuidGenerator = guidGenerator;
        UserStorageRepository = userStorageRepository;
    }

    public PerformingPhysicianEntity Map(CreateUpdatePerformingPhysicianDto source)
    {
        var performingPhysician = PerformingPhysicianEntity ??
            new PerformingPhysicianEntity(
                            GuidGenerator.Create(),
                            source.PerformingPhysicianName,
                            source.SecondaryLanguageName,
                            source.UserName,
                            source.Email,
                            source.Speciality,
                            source.Password,
                            source.Notes,
                            true);
        // The lookup runs synchronously through AsyncHelper; the requested id is kept only when a
        // local user with that id exists, otherwise LinkedUserId is cleared to null.
        performingPhysician.LinkedUserId = AsyncHelper.RunSync(() => UserStorageRepository.FindAsync(x => x.Id == source.LinkedUserId)) is { } ? source.LinkedUserId : null;

        ObjectMapper.Map<List<PerformingPhysicianContactInfoDto>, List<PerformingPhysicianContactInfoEntity>>(source.PerformingPhysicianContactInfoDto)
            .ForEach(x =>
            {
                // Blank contact values are skipped, and each kept value gets a fresh id.
                if (!string.IsNullOrWhiteSpace(x.Value))
                {
                    performingPhysician.AddContactInfo(GuidGenerator.Create(), x.ContactInfoId, x.Value);
                }
            });

        return performingPhysician;
    }

    public PerformingPhysicianEntity Map(CreateUpdatePerformingPhysicianDto source, PerformingPhysicianEntity destination)
    {
        destination.PerformingPhysicianName = source.PerformingPhysicianName;
        destination.SecondaryLanguageName = source.SecondaryLanguageName;
        destination.UserName = source.UserName;
        destination.Email = source.Email;
        destination.Speciality = source.Speciality;
        // A null or empty password leaves the stored one unchanged, so an update can omit it.
        if (!string.IsNullOrEmpty(source.Password))
        {
            destination.Password = source.Password;
        }
        destination.Notes = source.Notes;
        // Storing the entity here makes the following call update it rather than create a new
        // physician.
        PerformingPhysicianEntity = destination;
        return Map(source);
    }
}
