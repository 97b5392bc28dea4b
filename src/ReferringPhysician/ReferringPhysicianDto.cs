/*
 * Output shape of a referring physician, with audit fields, Code and both password fields; its
 * nested parts are DTOs where the entity holds value objects.
 */
using Melteria.Masterdata.Shared;
using Melteria.UserManagement.UserStorage;
using Volo.Abp.Application.Dtos;

namespace Melteria.UserManagement.ReferringPhysician;

public class ReferringPhysicianDto : FullAuditedEntityDto<Guid>
{
    public Guid? TenantId { get; set; }
    public string Code { get; set; }
    public string ReferringPhysicianName { get; set; }
    public string SecondaryLanguageName { get; set; }
    public Guid? CommissionTypeId { get; set; }
    public decimal? CommissionValue { get; set; }
    public string Speciality { get; set; }
    public string Password { get; set; }
    public string Notes { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// AddressDto here, but ReferringPhysicianAddressValueObject on the entity.
    /// </summary>
    public AddressDto Address { get; set; }
    public int? PatientPriority { get; set; }
    public bool PortalLoginAccess { get; set; }
    public string PortalLoginPassword { get; set; }
    public string ERPCode { get; set; }
    public bool SkipNotification { get; set; }
    public bool MarkPatientsAsVip { get; set; }
    public ReferringPhysicianCoveragePlanDto CoveragePlan { get; set; }
    public ReferringPhysicianResponsibleSales ResponsibleSales { get; set; }
    public Guid? LinkedUserId { get; set; }
    /// <summary>
    /// LinkedUser and AssignedUser are not fields of ReferringPhysicianEntity, which holds only the
    /// two ids.
    /// </summary>
    public UserStorageDto LinkedUser { get; set; }
    public Guid? AssignedUserId { get; set; }
    public UserStorageDto AssignedUser { get; set; }
    /// <summary>
    /// An ICollection named ReferringPhysicianContactInfo here, but a List named
    /// ReferringPhysicianContactInfoDto on the create and update DTO.
    /// </summary>
    public ICollection<ReferringPhysicianContactInfoDto> ReferringPhysicianContactInfo { get; set; }
}
