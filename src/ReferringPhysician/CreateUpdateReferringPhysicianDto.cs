/*
 * Request body for creating or updating a referring physician: plain settable fields, with nested
 * address, coverage plan and sales DTOs and a contact list.
 */
using Melteria.Masterdata.Shared;

namespace Melteria.UserManagement.ReferringPhysician;

public class CreateUpdateReferringPhysicianDto
{
    public string ReferringPhysicianName { get; set; }
    public string SecondaryLanguageName { get; set; }
    public Guid? CommissionTypeId { get; set; }
    public decimal? CommissionValue { get; set; }
    public string Speciality { get; set; }
    public string Password { get; set; }
    public string Notes { get; set; }
    /// <summary>
    /// Starts as an AddressDto of five nulls, so it is not null unless a caller sets it to null.
    /// </summary>
    public AddressDto Address { get; set; } = new(null, null, null, null, null);
    public int? PatientPriority { get; set; }
    public bool PortalLoginAccess { get; set; }
    public string PortalLoginPassword { get; set; }
    public string ERPCode { get; set; }
    public bool SkipNotification { get; set; }
    public bool MarkPatientsAsVip { get; set; }
    /// <summary>
    /// CoveragePlan and ResponsibleSales have no default and stay null when not given.
    /// </summary>
    public ReferringPhysicianCoveragePlanDto CoveragePlan { get; set; }
    public ReferringPhysicianResponsibleSales ResponsibleSales { get; set; }
    public Guid? LinkedUserId { get; set; }
    public Guid? AssignedUserId { get; set; }
    public List<ReferringPhysicianContactInfoDto> ReferringPhysicianContactInfoDto { get; set; } = [];
}
