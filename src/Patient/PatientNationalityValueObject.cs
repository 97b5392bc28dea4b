/*
 * Owned nationality; a patient gets one only when a NationalityId is given, so its id is never
 * null.
 */
namespace Melteria.UserManagement.Patient;

public class PatientNationalityValueObject
{
    public Guid NationalityId { get; private set; }
    public string NationalityName { get; private set; }

    public static PatientNationalityValueObject Create(Guid nationalityId, string nationalityName)
        => new() { NationalityId = nationalityId, NationalityName = nationalityName };
}
