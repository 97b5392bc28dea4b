/*
 * Stores one contact value of one ContactInfo kind for a referring physician, linked by
 * ReferringPhysicianId; ReferringPhysicianEntity.AddContactInfo overwrites Value in place through
 * its public setter.
 */
using Volo.Abp.Domain.Entities;

namespace Melteria.UserManagement.ReferringPhysician;

public class ReferringPhysicianContactInfoEntity : Entity<Guid>
{
    public Guid ReferringPhysicianId { get; set; }
    public ContactInfo ContactInfoId { get; set; }
    public string Value { get; set; }

    public ReferringPhysicianContactInfoEntity() { }

    public ReferringPhysicianContactInfoEntity(Guid id, Guid referringPhysicianId, ContactInfo contactInfoId, string value) : base(id)
    {
        ReferringPhysicianId = referringPhysicianId;
        ContactInfoId = contactInfoId;
        Value = value;
    }
}
