/*
 * Builds the user event object for a patient. Email is the first Email contact value, or the
 * patient code followed by "@local.local" when there is none. Phone is the first Mobile value or
 * an empty string. The name is first name, a space, then last name, the user name is the code, and
 * the only role is "Patient".
 */
using Melteria.UserManagement.Patient;
using System.Linq;
using Volo.Abp.DependencyInjection;
using Volo.Abp.ObjectMapping;

namespace Melteria.UserManagement.AutoMapper.Patient;

public class PatientEntityLocalUserEtoMapper : IObjectMapper<PatientEntity, LocalUserEto>, ITransientDependency
{
    public LocalUserEto Map(PatientEntity source)
    {
        var destination = new LocalUserEto
        {
            Email = source.PatientContactInfo.Where(x=>x.ContactInfoId == ContactInfo.Email).Select(x=> x.Value).FirstOrDefault() ?? ($"{source.Code}@local.local"),
            Id = source.Id,
            Name = source.FirstName+ " " +source.LastName,
            UserName = source.Code,
            PhoneNumber = source.PatientContactInfo.Where(x => x.ContactInfoId == ContactInfo.Mobile).Select(x=> x.Value).FirstOrDefault() ?? "",
            Roles = new string[] { "Patient" },
            Surname = "",
            TenantId = source.TenantId,
            IsActive = source.IsActive,
            CreatorId = source.CreatorId,
            EntityVersion = source.EntityVersion,
            LastModifierId = source.LastModifierId
        };

        return destination;
    }

    public LocalUserEto Map(PatientEntity source, LocalUserEto destination)
    {
        // The passed destination is ignored and a new object is always returned.
        return Map(source);
    }
}
