/*
 * A flat row projected by PatientStreamingService. PhoneNumber is the mobile contact, and the last
 * three fields come from owned values, each null when absent. Id is the value to pass back as
 * LastProcessedId.
 */
namespace Melteria.UserManagement.Patient;

/// <summary>One row of the patient export.</summary>
public class PatientExportData
{
    public Guid Id { get; set; }
    public string Code { get; set; }
    public string PlatformUniqueId { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public Gender Gender { get; set; }
    public DateTime DateOfBirth { get; set; }
    public bool IsVip { get; set; }
    public string PhoneNumber { get; set; }
    public string Nationality { get; set; }
    public string IdentityType { get; set; }
    public string IdentityValue { get; set; }
}
