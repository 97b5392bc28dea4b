/*
 * Checks, through the host's IObjectMapper, how patient, performing physician and referring
 * physician entities map to LocalUserEto. The checked fields are name, user name, email, phone,
 * role and active flag. It also pins the fallbacks used when a contact kind is missing.
 */
using Melteria.UserManagement.Patient;
using Melteria.UserManagement.PerformingPhysician;
using Melteria.UserManagement.ReferringPhysician;
using Volo.Abp.ObjectMapping;

namespace Melteria.UserManagement.Tests;

public class LocalUserEtoMapperTests(HostFactory factory) : ApiTest(factory)
{
    [Fact]
    public void Patients_and_physicians_map_to_user_sync_events_with_their_roles()
    {
        // Resolved from the running host, so the mappings tested are the app's own registered
        // mappers and AutoMapper profiles.
        var mapper = Service<IObjectMapper>();
        var patient = new PatientEntity(new CreatePatientArgs { Id = Guid.NewGuid(), Code = "P1", FirstName = "Ann", LastName = "Lee" });
        patient.AddContactInfo(Guid.NewGuid(), ContactInfo.MobilePhone, "0551");
        var performing = new PerformingPhysicianEntity(Guid.NewGuid(), "Dr Who", null, "who", "who@x.com", null, null, null, true) { Code = "7" };
        performing.AddContactInfo(Guid.NewGuid(), ContactInfo.Email, "mail@x.com");
        var referring = new ReferringPhysicianEntity(Guid.NewGuid(), "Dr Ref", null, null, null, null, null, null, null, null, null, null, null, null,
            false, null, null, false, false, true, null, null) { Code = "9" };
        referring.AddContactInfo(Guid.NewGuid(), ContactInfo.MobileNumber, "0662");

        var fromPatient = mapper.Map<PatientEntity, LocalUserEto>(patient);
        var fromPerforming = mapper.Map<PerformingPhysicianEntity, LocalUserEto>(performing);
        var fromReferring = mapper.Map<ReferringPhysicianEntity, LocalUserEto>(referring);

        Assert.Equal((patient.Id, "Ann Lee", "P1", "P1@local.local", "0551", "Patient", false),
            (fromPatient.Id, fromPatient.Name, fromPatient.UserName, fromPatient.Email, fromPatient.PhoneNumber, Assert.Single(fromPatient.Roles), fromPatient.IsActive));
        // Performing physician: the email comes from its Email contact info. With no phone contact
        // the phone number is an empty string, not null.
        Assert.Equal(("Dr Who", "7", "mail@x.com", "", "PerformingPhysician", true),
            (fromPerforming.Name, fromPerforming.UserName, fromPerforming.Email, fromPerforming.PhoneNumber, Assert.Single(fromPerforming.Roles), fromPerforming.IsActive));
        Assert.Equal(("Dr Ref", "9", "9@local.local", "0662", "ReferringPhysician"),
            (fromReferring.Name, fromReferring.UserName, fromReferring.Email, fromReferring.PhoneNumber, Assert.Single(fromReferring.Roles)));
    }
}
