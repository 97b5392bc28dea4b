/*
 * Output shape of a performing physician, with audit fields, Code and IsActive but no Password.
 */
using Melteria.UserManagement.UserStorage;
using Volo.Abp.Application.Dtos;

namespace Melteria.UserManagement.PerformingPhysician;

public class PerformingPhysicianDto : FullAuditedEntityDto<Guid>
{
    public Guid? TenantId { get; set; }
    public string Code { get; set; }
    public string PerformingPhysicianName { get; set; }
    public string SecondaryLanguageName { get; set; }
    public string UserName { get; set; }
    public string Email { get; set; }
    public string Speciality { get; set; }
    public string Notes { get; set; }
    public bool IsActive { get; set; }
    public Guid? LinkedUserId { get; set; }
    /// <summary>
    /// Not a field of PerformingPhysicianEntity, which holds only LinkedUserId.
    /// </summary>
    public UserStorageDto LinkedUser { get; set; }
    public ICollection<PerformingPhysicianContactInfoDto> PerformingPhysicianContactInfo { get; set; }
    /// <summary>
    /// Named PerformingPhysicianModalityGroups and PerformingPhysicianServices here, but
    /// ModalityGroups and Services on the entity.
    /// </summary>
    public List<PerformingPhysicianModalityGroupCalculationDto> PerformingPhysicianModalityGroups { get; set; }
    public List<PerformingPhysicianServiceCalculationDto> PerformingPhysicianServices { get; set; }
}
