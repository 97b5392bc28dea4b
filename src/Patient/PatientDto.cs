/*
 * Read model of a patient, with its owned values flattened into plain fields, contacts as DTOs,
 * and audit fields inherited from FullAuditedEntityDto. The nationality, identity type, region and
 * title ids are nullable here.
 */
using Melteria.UserManagement.UserStorage;
using Volo.Abp.Application.Dtos;

namespace Melteria.UserManagement.Patient;

public class PatientDto : FullAuditedEntityDto<Guid>
{
    public Guid? TenantId { get; set; }
    public string Code { get; set; }
    public string PlatformUniqueId { get; set; }
    public string FirstName { get; set; }
    public string MiddleName { get; set; }
    public string LastName { get; set; }
    public string SecondaryLanguageName { get; set; }
    public Gender Gender { get; set; }
    public DateTime DateOfBirth { get; set; }
    public bool IsActive { get; set; }
    public bool IsVip { get; set; }
    public string VipComment { get; set; }
    public string Notes { get; set; }
    /// <summary>
    /// Has no initializer, so it stays null unless set.
    /// </summary>
    public List<PatientContactInfoDto> PatientContactInfoDto { get; set; }
    public Guid? NationalityId { get; set; }
    public string NationalityName { get; set; }
    public Guid? IdentityTypeId { get; set; }
    public string IdentityTypeName { get; set; }
    public string IdentityTypeValue { get; set; }
    public Guid? RegionId { get; set; }
    public string RegionName { get; set; }
    public string CityName { get; set; }
    public string StateName { get; set; }
    public string CountryName { get; set; }
    public Guid? TitleId { get; set; }
    public string TitleName { get; set; }
    public double? Weight { get; set; }
    public double? Height { get; set; }
    /// <summary>
    /// The linked user as a whole object, where the entity holds only LinkedUserId.
    /// </summary>
    public UserStorageDto LinkedUser { get; set; }
}
