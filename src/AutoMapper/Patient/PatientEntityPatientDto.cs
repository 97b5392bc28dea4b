/*
 * Turns a stored patient into its DTO by hand. Plain fields are copied as they are, and the
 * nationality, identity type, address and title parts are flattened into separate fields. Contact
 * entries go through the injected general mapper. The linked local user is loaded from the user
 * repository and mapped to its own DTO, so each mapping may run one blocking database query.
 */
using Melteria.UserManagement.Patient;
using Melteria.UserManagement.UserStorage;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Threading;


namespace Melteria.UserManagement.AutoMapper.Patient;

public class PatientEntityPatientDto(IRepository<LocalUserEntity, Guid> userStorageRepository, IObjectMapper objectMapper)
    : IObjectMapper<PatientEntity, PatientDto>, ITransientDependency
{
    private readonly IRepository<LocalUserEntity, Guid> UserStorageRepository = userStorageRepository;
    private readonly IObjectMapper ObjectMapper = objectMapper;

    public PatientDto Map(PatientEntity source)
    {
        // Nationality, Address and MiddleName may be null and fall back to a null id or an empty
        // string. IdentityType and Title are read with no null check, so every source must have
        // them set. LinkedUser is looked up only when LinkedUserId is neither null nor Guid.Empty.
        // The lookup blocks the calling thread until FindAsync returns.
        var patientDto = new PatientDto
        {
            Code = source.Code,
            PlatformUniqueId = source.PlatformUniqueId,
            CreationTime = source.CreationTime,
            CreatorId = source.CreatorId,
            DeleterId = source.DeleterId,
            DeletionTime = source.DeletionTime,
            Id = source.Id,
            IsActive = source.IsActive,
            IsDeleted = source.IsDeleted,
            LastModificationTime = source.LastModificationTime,
            LastModifierId = source.LastModifierId,
            Notes = source.Notes,
            PatientContactInfoDto = ObjectMapper.Map<ICollection<PatientContactInfoEntity>, List<PatientContactInfoDto>>(source.PatientContactInfo),
            FirstName = source.FirstName,
            SecondaryLanguageName = source.SecondaryLanguageName,
            TenantId = source.TenantId,
            DateOfBirth = source.DateOfBirth,
            VipComment = source.VipComment,
            IsVip = source.IsVip,
            Gender = source.Gender,
            LastName = source.LastName,
            MiddleName = source.MiddleName != null ? source.MiddleName : "",
            NationalityId = source.Nationality?.NationalityId,
            NationalityName = source.Nationality?.NationalityName ?? string.Empty,
            IdentityTypeId = source.IdentityType.IdentityTypeId,
            IdentityTypeName = source.IdentityType.IdentityTypeName,
            IdentityTypeValue = source.IdentityType.IdentityTypeValue,
            RegionId = source.Address?.RegionId,
            RegionName = source.Address?.RegionName ?? string.Empty,
            CityName = source.Address?.CityName ?? string.Empty,
            StateName = source.Address?.StateName ?? string.Empty,
            CountryName = source.Address?.CountryName ?? string.Empty,
            TitleId = source.Title.TitleId,
            TitleName = source.Title.TitleName,
            Weight = source.Weight,
            Height = source.Height,
            LinkedUser = source.LinkedUserId != null && source.LinkedUserId != Guid.Empty ? ObjectMapper.Map<LocalUserEntity, UserStorageDto>(AsyncHelper.RunSync(()=> UserStorageRepository.FindAsync(x => x.Id == source.LinkedUserId))) : null

        };

        return patientDto;
    }


    /// <summary>
    /// The given destination is ignored and a new DTO is returned, so callers must use the return
    /// value.
    /// </summary>
    public PatientDto Map(PatientEntity source, PatientDto destination) => Map(source);

}
