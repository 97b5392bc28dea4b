/*
 * Aggregate root for a patient, scoped to a tenant and fully audited. The constructor copies
 * CreatePatientArgs and builds the owned values. After that, date of birth, VIP state, active
 * state and linked user change only through their methods. Contacts and search entries change only
 * through the last methods, which set each child's PatientId from this Id.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.UserManagement.Patient;

public class PatientEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public int EntityVersion { get; set; }
    public string Code { get; set; }
    public string PlatformUniqueId { get; set; }
    public string FirstName { get; set; }
    public string MiddleName { get; set; }
    public string LastName { get; set; }
    public string SecondaryLanguageName { get; set; }
    public Gender Gender { get; set; }
    /// <summary>
    /// Not mapped by the context, so it lives only in memory and reads back null.
    /// </summary>
    public string Password { get; set; }
    public string Notes { get; set; }
    public bool IsActive { get; private set; }
    /// <summary>
    /// The constructor leaves it at DateTime.MinValue until SetDateOfBirth is called.
    /// </summary>
    public DateTime DateOfBirth { get; private set; }
    /// <summary>
    /// Only MarkAsVIP sets it true, and nothing in this class clears it.
    /// </summary>
    public bool IsVip { get; private set; }
    public string VipComment { get; private set; }
    public double? Weight { get; set; }
    public double? Height { get; set; }
    public Guid? LinkedUserId { get; private set; }
    /// <summary>
    /// Nationality and Address stay null unless their ids were given.
    /// </summary>
    public PatientNationalityValueObject Nationality { get; set; }
    public PatientAddressValueObject Address { get; set; }
    public PatientIdentityTypeValueObject IdentityType { get; set; }
    public PatientTitleValueObject Title { get; set; }
    public ICollection<PatientContactInfoEntity> PatientContactInfo { get; private set; } = [];
    public ICollection<PatientSearchClusterEntity> PatientSearchCluster { get; private set; } = [];

    protected PatientEntity() { }

    /// <summary>
    /// The Id comes from the args, because the context never generates Guid keys.
    /// </summary>
    public PatientEntity(CreatePatientArgs args) : base(args.Id)
    {
        PlatformUniqueId = args.PlatformUniqueId;
        FirstName = args.FirstName;
        MiddleName = args.MiddleName;
        LastName = args.LastName;
        SecondaryLanguageName = args.SecondaryLanguageName;
        Gender = args.Gender;
        Password = args.Password;
        Notes = args.Notes;
        IsActive = args.IsActive;
        Weight = args.Weight;
        Height = args.Height;
        Code = args.Code;
        if (args.NationalityId.HasValue)
            Nationality = PatientNationalityValueObject.Create(args.NationalityId.Value, args.NationalityName);
        if (args.RegionId.HasValue)
            Address = PatientAddressValueObject.Create(args.RegionId.Value, args.RegionName, args.CityName, args.StateName, args.CountryName);
        // IdentityType and Title are always created, even from null values, to match their
        // required mapping.
        IdentityType = PatientIdentityTypeValueObject.Create(args.IdentityTypeId, args.IdentityTypeName, args.IdentityTypeValue);
        Title = PatientTitleValueObject.Create(args.TitleId, args.TitleName);
    }

    public void SetDateOfBirth(DateTime dateOfBirth) => DateOfBirth = dateOfBirth;

    public void MarkAsVIP(string vipComment)
    {
        IsVip = true;
        VipComment = vipComment;
    }

    public void SetLinkedUser(Guid userId) => LinkedUserId = userId;

    public void Activate() => IsActive = true;

    public void DeActivate() => IsActive = false;

    /// <summary>A patient has one value of each kind: a kind already held gets the new value.</summary>
    public void AddContactInfo(Guid id, ContactInfo contactInfoId, string value)
    {
        // Kinds are matched by number, so enum aliases meet: a MobileNumber value replaces an
        // earlier MobilePhone one, since both are Mobile. On a match, the id argument goes unused.
        var contactInfo = PatientContactInfo.FirstOrDefault(x => x.ContactInfoId == contactInfoId);
        if (contactInfo != null)
            contactInfo.Value = value;
        else
            PatientContactInfo.Add(new PatientContactInfoEntity(id, Id, contactInfoId, value));
    }

    /// <summary>
    /// There is no duplicate check, so entries pile up until CleanSearchCluster is called.
    /// </summary>
    public void AddSearchClusterEntry(Guid id, string value) => PatientSearchCluster.Add(new PatientSearchClusterEntity(id, Id, value));

    /// <summary>
    /// The removed entries have a required PatientId, so EF Core deletes their rows on save.
    /// </summary>
    public void CleanSearchCluster() => PatientSearchCluster.Clear();
}
