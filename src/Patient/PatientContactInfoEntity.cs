/*
 * One stored contact of a patient, linked by PatientId. Its Id comes from the caller, since the
 * context never generates Guid keys.
 */
using Volo.Abp.Domain.Entities;

namespace Melteria.UserManagement.Patient;

public class PatientContactInfoEntity : Entity<Guid>
{
    public Guid PatientId { get; set; }
    public ContactInfo ContactInfoId { get; set; }
    public string Value { get; set; }

    public PatientContactInfoEntity() { }

    public PatientContactInfoEntity(Guid id, Guid patientId, ContactInfo contactInfoId, string value) : base(id)
    {
        PatientId = patientId;
        ContactInfoId = contactInfoId;
        Value = value;
    }
}
