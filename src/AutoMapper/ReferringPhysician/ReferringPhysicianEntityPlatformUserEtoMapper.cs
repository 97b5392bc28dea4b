/*
 * Projects a ReferringPhysicianEntity onto a LocalUserEto. It uses the physician code as the user
 * name and assigns the fixed role ReferringPhysician. The two-argument Map ignores the given
 * destination and returns a fresh object.
 */
using System.Linq;
using Melteria.UserManagement.ReferringPhysician;
using Volo.Abp.DependencyInjection;
using Volo.Abp.ObjectMapping;

namespace Melteria.UserManagement.AutoMapper.ReferringPhysician;

public class ReferringPhysicianEntityPlatformUserEtoMapper : IObjectMapper<ReferringPhysicianEntity, LocalUserEto>, ITransientDependency
{
    public LocalUserEto Map(ReferringPhysicianEntity source)
    {
        LocalUserEto destination = new ()
        {
            Email = source.ReferringPhysicianContactInfo.Where(x => x.ContactInfoId == ContactInfo.Email)?.FirstOrDefault()?.Value ?? $"{source.Code}@local.local",
            Id = source.Id,
            Name = source.ReferringPhysicianName,
            UserName = source.Code,
            PhoneNumber = source.ReferringPhysicianContactInfo.Where(x => x.ContactInfoId == ContactInfo.MobileNumber)?.FirstOrDefault()?.Value ?? string.Empty,
            Roles = new[] { "ReferringPhysician" },
            Surname = string.Empty,
            TenantId = source.TenantId,
            IsActive = source.IsActive,
            CreatorId = source.CreatorId,
            EntityVersion = source.EntityVersion,
            LastModifierId = source.LastModifierId
        };

        return destination;
    }

    public LocalUserEto Map(ReferringPhysicianEntity source, LocalUserEto destination)
    {
        return Map(source);
    }
}
