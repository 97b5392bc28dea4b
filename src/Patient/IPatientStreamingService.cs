/*
 * Counts matching patients and streams their export rows, both from the same filters.
 */
namespace Melteria.UserManagement.Patient;

public interface IPatientStreamingService
{
    Task<long> GetEstimatedCountAsync(PatientStreamingFilters filters);
    IAsyncEnumerable<PatientExportData> StreamPatientsAsync(PatientStreamingFilters filters, CancellationToken cancellationToken = default);
}
