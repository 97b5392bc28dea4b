using Volo.Abp.Domain.Entities;

namespace Melteria.UserManagement.UserStorage;

/// <summary>This module's copy of a login user, kept by <see cref="LocalUserSynchronizer"/>.</summary>
public class LocalUserEntity : Entity<Guid>
{
    public Guid? TenantId { get; set; }
    public string UserName { get; set; }
    public string Name { get; set; }
    public string Surname { get; set; }
    public string Email { get; set; }
    public string PhoneNumber { get; set; }
    public bool IsActive { get; set; }
}
