/*
 * Stores one contact value of one ContactInfo kind for a performing physician, linked to its owner
 * by PerformingPhysicianId. PerformingPhysicianEntity.AddContactInfo relies on the public Value
 * setter to overwrite a kind it already holds in place.
 */
using Volo.Abp.Domain.Entities;

namespace Melteria.UserManagement.PerformingPhysician;

public class PerformingPhysicianContactInfoEntity : Entity<Guid>
{
    public Guid PerformingPhysicianId { get; set; }
    public ContactInfo ContactInfoId { get; set; }
    public string Value { get; set; }

    public PerformingPhysicianContactInfoEntity() { }

    public PerformingPhysicianContactInfoEntity(Guid id, Guid performingPhysicianId, ContactInfo contactInfoId, string value) : base(id)
    {
        PerformingPhysicianId = performingPhysicianId;
        ContactInfoId = contactInfoId;
        Value = value;
    }
}
