/*
 * Aggregate root for a performing physician, per tenant and fully audited, owning four child
 * collections. Contact info is upserted with one entry per ContactInfo kind, search cluster
 * entries are appended and wiped together, and the modality-group and service fee lists are
 * replaced whole. New contact and search entries take this entity's Id as their owner id.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.UserManagement.PerformingPhysician;

public class PerformingPhysicianEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public int EntityVersion { get; set; }
    /// <summary>Given by the database on insert.</summary>
    public string Code { get; set; }
    public string PerformingPhysicianName { get; set; }
    public string SecondaryLanguageName { get; set; }
    public string UserName { get; set; }
    public string Email { get; set; }
    public string Speciality { get; set; }
    public string Password { get; set; }
    public string Notes { get; set; }
    /// <summary>
    /// After construction, only Activate and DeActivate change it.
    /// </summary>
    public bool IsActive { get; private set; }
    public Guid? LinkedUserId { get; set; }
    /// <summary>
    /// Starts empty so the Add methods work on a new entity.
    /// </summary>
    public ICollection<PerformingPhysicianContactInfoEntity> PerformingPhysicianContactInfo { get; private set; } = [];
    public ICollection<PerformingPhysicianSearchClusterEntity> PerformingPhysicianSearchCluster { get; private set; } = [];
    public ICollection<PerformingPhysicianModalityGroupCalculationEntity> ModalityGroups { get; private set; } = [];
    public ICollection<PerformingPhysicianServiceCalculationEntity> Services { get; private set; } = [];

    protected PerformingPhysicianEntity() { }

    /// <summary>
    /// Leaves TenantId, Code and LinkedUserId unset.
    /// </summary>
    public PerformingPhysicianEntity(Guid id, string performingPhysicianName, string secondaryLanguageName, string userName,
        string email, string speciality, string password, string notes, bool isActive) : base(id)
    {
        PerformingPhysicianName = performingPhysicianName;
        SecondaryLanguageName = secondaryLanguageName;
        UserName = userName;
        Email = email;
        Speciality = speciality;
        Password = password;
        Notes = notes;
        IsActive = isActive;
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
        // When the kind is already held, the id passed in is dropped: with an entry of kind K
        // holding "a", adding K with "b" leaves one entry holding "b" under its old id.
        var contactInfo = PerformingPhysicianContactInfo.FirstOrDefault(x => x.ContactInfoId == contactInfoId);
        if (contactInfo != null)
            contactInfo.Value = value;
        else
            PerformingPhysicianContactInfo.Add(new PerformingPhysicianContactInfoEntity(id, Id, contactInfoId, value));
    }

    /// <summary>
    /// No duplicate check: the same value added twice gives two entries, so a rebuild should start
    /// with CleanSearchCluster.
    /// </summary>
    public void AddSearchClusterEntry(Guid id, string value)
        => PerformingPhysicianSearchCluster.Add(new PerformingPhysicianSearchClusterEntity(id, Id, value));

    public void CleanSearchCluster() => PerformingPhysicianSearchCluster.Clear();

    /// <summary>The given fees take the place of the stored ones.</summary>
    public void AddModalityGroups(List<PerformingPhysicianModalityGroupCalculationEntity> modalityGroups)
    {
        // An empty list leaves no fees; a null list throws only after the stored ones are cleared.
        ClearModalityGroups();
        modalityGroups.ForEach(ModalityGroups.Add);
    }

    public void ClearModalityGroups() => ModalityGroups.Clear();

    /// <summary>The given fees take the place of the stored ones.</summary>
    public void AddServices(List<PerformingPhysicianServiceCalculationEntity> services)
    {
        ClearServices();
        services.ForEach(Services.Add);
    }

    public void ClearServices() => Services.Clear();
}
