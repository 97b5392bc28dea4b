/*
 * Output shape of a LocalUserEntity, field for field, used as LinkedUser and AssignedUser on the
 * physician DTOs.
 */
using Volo.Abp.Application.Dtos;

namespace Melteria.UserManagement.UserStorage;

public class UserStorageDto : EntityDto<Guid>
{
    public Guid? TenantId { get; set; }
    public string UserName { get; set; }
    public string Name { get; set; }
    public string Surname { get; set; }
    public string Email { get; set; }
    public string PhoneNumber { get; set; }
    public bool IsActive { get; set; }
}
