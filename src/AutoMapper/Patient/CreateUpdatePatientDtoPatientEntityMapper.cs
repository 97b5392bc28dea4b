/*
 * Turns a create/update patient request into a patient entity, either building a new one or
 * filling in one that already exists. The two-argument Map copies the editable fields onto the
 * given entity and stores it in the PatientEntity field. It then calls the one-argument Map, which
 * reuses the stored entity instead of constructing a new one. That call applies date of birth, VIP
 * status and contact info. The field stays set on the instance, so any later one-argument call on
 * the same instance returns that same entity.
 */
using AutoMapper;
using Melteria.UserManagement.Patient;
using Melteria.UserManagement.UserStorage;
using System;
using System.Collections.Generic;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Threading;

namespace Melteria.UserManagement.AutoMapper.Patient;

public class CreateUpdatePatientDtoPatientEntityMapper
    : IObjectMapper<CreateUpdatePatientDto, PatientEntity>, ITransientDependency
{
    protected readonly IObjectMapper ObjectMapper;
    private readonly IGuidGenerator GuidGenerator;
    private readonly IRepository<LocalUserEntity, Guid> UserStorageRepository;
	/// <summary>
	/// Null until the two-argument Map runs; while it is null, the one-argument Map builds a fresh
	/// entity, and once it is set every later call on this instance works on it.
	/// </summary>
	private PatientEntity PatientEntity;

    public CreateUpdatePatientDtoPatientEntityMapper(
    IObjectMapper objectMapper, IGuidGenerator guidGenerator, IRepository<LocalUserEntity, Guid> userStorageRepository)
    {
        ObjectMapper = objectMapper;
        GuidGenerator = guidGenerator;
        UserStorageRepository = userStorageRepository;
    }

    public PatientEntity Map(CreateUpdatePatientDto source)
    {
        // The construction branch runs only when no entity has been stored; the new entity gets an
        // id from the GUID generator and takes every other field from the request.
        var patient = PatientEntity ?? new PatientEntity(new CreatePatientArgs()
        {
            Id = GuidGenerator.Create(),
            PlatformUniqueId = source.PlatformUniqueId,
            FirstName = source.FirstName,
            MiddleName = source.MiddleName,
            LastName = source.LastName,
            SecondaryLanguageName = source.SecondaryLanguageName,
            Gender = source.Gender,
            Password = source.Password,
            Notes = source.Notes,
            IsActive = source.IsActive,
            NationalityId = source.NationalityId,
            NationalityName = source.NationalityName,
            IdentityTypeId = source.IdentityTypeId,
            IdentityTypeName = source.IdentityTypeName,
            IdentityTypeValue = source.IdentityTypeValue,
            RegionId = source.RegionId,
            RegionName= source.RegionName,
            CityName = source.CityName,
            StateName = source.StateName,
            CountryName = source.CountryName,
            TitleId = source.TitleId,
            TitleName= source.TitleName,
            Weight= source.Weight,
            Height = source.Height,
            Code = source.Code,
        });
        
        // Runs on both paths; on the update path it repeats the call already made in the
        // two-argument Map.
        patient.SetDateOfBirth(source.DateOfBirth);

        // VIP status can only be switched on here; when IsVip is false nothing is called, so an
        // existing VIP mark stays.
        if (source.IsVip)
        {
            patient.MarkAsVIP(source.VipComment);
        }

        ObjectMapper.Map<List<PatientContactInfoDto>, List<PatientContactInfoEntity>>(source.PatientContactInfoDto)
            .ForEach(x =>
            {
                // Entries whose value is null, empty or whitespace are dropped; each kept entry is
                // added with a newly generated id.
                if (!string.IsNullOrWhiteSpace(x.Value))
                {
                    patient.AddContactInfo(GuidGenerator.Create(), x.ContactInfoId, x.Value);
                }
            });

        return patient;
    }

    public PatientEntity Map(CreateUpdatePatientDto source, PatientEntity destination)
    {
        destination.FirstName = source.FirstName;
        destination.LastName = source.LastName;
        destination.SecondaryLanguageName = source.SecondaryLanguageName;
        destination.Gender = source.Gender;
        destination.Password = source.Password;
        destination.Notes = source.Notes;
        destination.MiddleName = source.MiddleName;
        destination.Weight = source.Weight;
        destination.Height = source.Height;
        // A null code is stored as an empty string on update, while the construction path passes
        // the code through unchanged.
        destination.Code = source.Code ?? string.Empty;
        destination.SetDateOfBirth(source.DateOfBirth);

        if (source.IsVip)
        {
            destination.MarkAsVIP(source.VipComment);
        }

        // Nationality and address are replaced only when their ids have values, so omitting an id
        // keeps the current value object; identity type and title are always replaced.
        if (source.NationalityId.HasValue)
            destination.Nationality = PatientNationalityValueObject.Create(source.NationalityId.Value, source.NationalityName);

        if (source.RegionId.HasValue)
            destination.Address = PatientAddressValueObject.Create(source.RegionId.Value, source.RegionName, source.CityName, source.StateName, source.CountryName);

        destination.IdentityType = PatientIdentityTypeValueObject.Create(source.IdentityTypeId, source.IdentityTypeName, source.IdentityTypeValue);

        destination.Title = PatientTitleValueObject.Create(source.TitleId, source.TitleName);

        // Storing the entity here makes the next call reuse it instead of creating a new patient.
        PatientEntity = destination;
        return Map(source);
    }
}
