/*
 * Builds the user event object for a performing physician. Email is the first Email contact value,
 * or the code followed by "@local.local" when there is none. Phone is the first Mobile value or an
 * empty string. The name is the physician name, the user name is the code, and the only role is
 * "PerformingPhysician".
 */
using Melteria.UserManagement.PerformingPhysician;
using System.Linq;
using Volo.Abp.DependencyInjection;
using Volo.Abp.ObjectMapping;

namespace Melteria.UserManagement.AutoMapper.PerformingPhysician;

public class PerformingPhysicianEntityPlatformUserEtoMapper : IObjectMapper<PerformingPhysicianEntity, LocalUserEto>, ITransientDependency
{
    public LocalUserEto Map(PerformingPhysicianEntity source)
    {
        var destination = new LocalUserEto
        {
            Email = source.PerformingPhysicianContactInfo.Where(x=>x.ContactInfoId == ContactInfo.Email).Select(x => x.Value).FirstOrDefault() ?? ($"{source.Code}@local.local"),
            Id = source.Id,
            Name = source.PerformingPhysicianName,
            UserName = source.Code,
            PhoneNumber = source.PerformingPhysicianContactInfo.Where(x=>x.ContactInfoId == ContactInfo.Mobile).Select(x => x.Value).FirstOrDefault() ?? "",
            Roles = new string[] { "PerformingPhysician" },
            Surname = "",
            TenantId = source.TenantId,
            IsActive = source.IsActive,
            CreatorId = source.CreatorId,
            EntityVersion = source.EntityVersion,
            LastModifierId = source.LastModifierId
        };

        return destination;
    }

    public LocalUserEto Map(PerformingPhysicianEntity source, LocalUserEto destination)
    {
        // The passed destination is ignored; each call builds a new object from the entity alone.
        return Map(source);
    }
}
