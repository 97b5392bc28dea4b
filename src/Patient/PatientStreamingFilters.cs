namespace Melteria.UserManagement.Patient;

public class PatientStreamingFilters
{
    public string Code { get; set; }
    public Gender? Gender { get; set; }
    public bool? IsVip { get; set; }
    public Guid? LastProcessedId { get; set; }
}
