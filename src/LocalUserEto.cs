/*
 * Plain data with no behaviour: a reader of the event gets only these values, so a field must be
 * set here to reach it.
 */
namespace Melteria;

/// <summary>The user-sync event a patient or physician is mapped to.</summary>
public class LocalUserEto
{
    public Guid Id { get; set; }
    public Guid? TenantId { get; set; }
    public string UserName { get; set; }
    public string Name { get; set; }
    public string Surname { get; set; }
    public string Email { get; set; }
    public string PhoneNumber { get; set; }
    /// <summary>
    /// Null unless set.
    /// </summary>
    public string[] Roles { get; set; }
    public bool IsActive { get; set; }
    public Guid? CreatorId { get; set; }
    public Guid? LastModifierId { get; set; }
    public int EntityVersion { get; set; }
}
