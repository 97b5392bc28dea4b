/*
 * Aggregate root for a referring physician, per tenant and fully audited, holding its address,
 * coverage plan and responsible sales as whole value objects. Contact info is upserted with one
 * entry per ContactInfo kind, and search cluster entries are appended and wiped together; both
 * take this entity's Id as their owner id. Unlike PerformingPhysicianEntity, IsActive has a public
 * setter, so Activate and DeActivate are not the only ways to change it.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.UserManagement.ReferringPhysician;

public class ReferringPhysicianEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public int EntityVersion { get; set; }
    /// <summary>Given by the database on insert.</summary>
    public string Code { get; set; }
    public string ReferringPhysicianName { get; set; }
    public string SecondaryLanguageName { get; set; }
    public Guid? CommissionTypeId { get; set; }
    public decimal? CommissionValue { get; set; }
    public string Speciality { get; set; }
    public string Password { get; set; }
    public string Notes { get; set; }
    /// <summary>
    /// Its setters are private, so changing any one part means assigning a new value object from
    /// Create.
    /// </summary>
    public ReferringPhysicianAddressValueObject Address { get; set; }
    public int? PatientPriority { get; set; }
    public bool PortalLoginAccess { get; set; }
    public string PortalLoginPassword { get; set; }
    public string ERPCode { get; set; }
    public bool SkipNotification { get; set; }
    public bool MarkPatientsAsVip { get; set; }
    public bool IsActive { get; set; }
    public ReferringPhysicianCoveragePlanValueObject CoveragePlan { get; set; }
    public ReferringPhysicianResponsibleSalesValueObject ResponsibleSales { get; set; }
    public Guid? LinkedUserId { get; set; }
    public Guid? AssignedUserId { get; set; }
    /// <summary>
    /// Start empty so the Add methods work on a new entity.
    /// </summary>
    public ICollection<ReferringPhysicianContactInfoEntity> ReferringPhysicianContactInfo { get; private set; } = [];
    public ICollection<ReferringPhysicianSearchClusterEntity> ReferringPhysicianSearchCluster { get; private set; } = [];

    /// <summary>
    /// Leaves Address, CoveragePlan and ResponsibleSales null.
    /// </summary>
    protected ReferringPhysicianEntity() { }

    /// <summary>
    /// Leaves TenantId, Code, LinkedUserId and AssignedUserId unset, and stores coveragePlan and
    /// responsibleSales as passed, null included.
    /// </summary>
    public ReferringPhysicianEntity(Guid id, string referringPhysicianName, string secondaryLanguageName, Guid? commissionTypeId,
        decimal? commissionValue, string speciality, string password, string notes, Guid? regionId, string regionName,
        string stateName, string cityName, string countryName, int? patientPriority, bool portalLoginAccess,
        string portalLoginPassword, string erpCode, bool skipNotification, bool markPatientsAsVip, bool isActive,
        ReferringPhysicianCoveragePlanValueObject coveragePlan, ReferringPhysicianResponsibleSalesValueObject responsibleSales) : base(id)
    {
        ReferringPhysicianName = referringPhysicianName;
        SecondaryLanguageName = secondaryLanguageName;
        CommissionTypeId = commissionTypeId;
        CommissionValue = commissionValue;
        Speciality = speciality;
        Password = password;
        Notes = notes;
        // Arguments go in Create's order, city before state, which differs from this constructor's
        // own order.
        Address = ReferringPhysicianAddressValueObject.Create(regionId, regionName, cityName, stateName, countryName);
        PatientPriority = patientPriority;
        PortalLoginAccess = portalLoginAccess;
        PortalLoginPassword = portalLoginPassword;
        ERPCode = erpCode;
        SkipNotification = skipNotification;
        MarkPatientsAsVip = markPatientsAsVip;
        IsActive = isActive;
        CoveragePlan = coveragePlan;
        ResponsibleSales = responsibleSales;
    }

    /// <summary>
    /// Takes a non-null Guid, so it cannot clear the link; the public LinkedUserId setter can.
    /// </summary>
    public void SetLinkedUser(Guid userId) => LinkedUserId = userId;

    public void Activate() => IsActive = true;

    public void DeActivate() => IsActive = false;

    /// <summary>One value of each kind: a kind already held gets the new value.</summary>
    public void AddContactInfo(Guid id, ContactInfo contactInfoId, string value)
    {
        // When the kind is already held, the id passed in is dropped and the old entry keeps its
        // own.
        var contactInfo = ReferringPhysicianContactInfo.FirstOrDefault(x => x.ContactInfoId == contactInfoId);
        if (contactInfo != null)
            contactInfo.Value = value;
        else
            ReferringPhysicianContactInfo.Add(new ReferringPhysicianContactInfoEntity(id, Id, contactInfoId, value));
    }

    /// <summary>
    /// No duplicate check: adding a value twice gives two entries.
    /// </summary>
    public void AddSearchClusterEntry(Guid id, string value)
        => ReferringPhysicianSearchCluster.Add(new ReferringPhysicianSearchClusterEntity(id, Id, value));

    public void CleanSearchCluster() => ReferringPhysicianSearchCluster.Clear();
}
