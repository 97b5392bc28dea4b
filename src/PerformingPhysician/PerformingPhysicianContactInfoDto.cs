/*
 * One contact value with its ContactInfo kind, carrying no ids.
 */
namespace Melteria.UserManagement.PerformingPhysician;

public class PerformingPhysicianContactInfoDto
{
    public ContactInfo ContactInfoId { get; set; }
    public string Value { get; set; }
}
