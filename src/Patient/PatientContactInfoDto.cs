/*
 * One contact value with its kind, such as Email or Mobile.
 */
namespace Melteria.UserManagement.Patient;

public class PatientContactInfoDto
{
    public ContactInfo ContactInfoId { get; set; }
    public string Value { get; set; }
}
