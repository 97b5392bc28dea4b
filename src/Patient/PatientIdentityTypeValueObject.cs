/*
 * A patient's identity document type, name and value. It is owned and always present, even with
 * all three values null, because the constructor makes it and the context marks it required.
 */
namespace Melteria.UserManagement.Patient;

public class PatientIdentityTypeValueObject
{
    public Guid? IdentityTypeId { get; private set; }
    public string IdentityTypeName { get; private set; }
    public string IdentityTypeValue { get; private set; }

    public static PatientIdentityTypeValueObject Create(Guid? identityTypeId, string identityTypeName, string identityTypeValue)
        => new() { IdentityTypeId = identityTypeId, IdentityTypeName = identityTypeName, IdentityTypeValue = identityTypeValue };
}
