/*
 * Holds one text tied to a patient id; private setters leave both values as the public constructor
 * sets them.
 */
using Volo.Abp.Domain.Entities;

namespace Melteria.UserManagement.Patient;

/// <summary>One text the patient is found by in autocomplete.</summary>
public class PatientSearchClusterEntity : Entity<Guid>
{
    public Guid PatientId { get; private set; }
    public string Value { get; private set; }

    /// <summary>
    /// Protected, so outside code cannot make an instance without both values.
    /// </summary>
    protected PatientSearchClusterEntity() { }

    public PatientSearchClusterEntity(Guid id, Guid patientId, string value) : base(id)
    {
        PatientId = patientId;
        Value = value;
    }
}
