/*
 * One contact value with its ContactInfo kind, carrying no ids.
 */
namespace Melteria.UserManagement.ReferringPhysician;

public class ReferringPhysicianContactInfoDto
{
    public ContactInfo ContactInfoId { get; set; }
    public string Value { get; set; }
}
