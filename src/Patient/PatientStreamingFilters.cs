/*
 * Export filters: blank strings, an Age of zero and a null Gender or IsVip each mean no filter in
 * PatientStreamingService.
 */
namespace Melteria.UserManagement.Patient;

public class PatientStreamingFilters
{
    public string Name { get; set; }
    public string PhoneNumber { get; set; }
    public int Age { get; set; }
    public string PlatformUniqueId { get; set; }
    public string Code { get; set; }
    public Gender? Gender { get; set; }
    public bool? IsVip { get; set; }
    public Guid? LastProcessedId { get; set; }
}
