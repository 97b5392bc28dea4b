/*
 * Builds an autocomplete entry from a search cluster row. It loads the patient by PatientId and
 * joins first and last name with one space, for example "Ana" and "Ruiz" give "Ana Ruiz".
 */
using Melteria.UserManagement.Patient;

using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Threading;
using Melteria;
using Volo.Abp.ObjectMapping;

namespace Melteria.UserManagement.AutoMapper.Patient;

public class PatientSearchClusterMapper(IRepository<PatientEntity, Guid> patientRepository) : IObjectMapper<PatientSearchClusterEntity, AutoCompleteResultDto>, ITransientDependency
{
    private IRepository<PatientEntity, Guid> PatientRepository { get; } = patientRepository;

    public AutoCompleteResultDto Map(PatientSearchClusterEntity source)
    {
        // GetAsync throws when no patient has this id. RunSync blocks the calling thread until the
        // query finishes.
        var patient = AsyncHelper.RunSync(async () => await PatientRepository.GetAsync(source.PatientId));

        AutoCompleteResultDto searchClusterResult = new()
        {
            Id = source.PatientId,
            DisplayValue = patient.FirstName + " " + patient.LastName
        };

        return searchClusterResult;
    }

    /// <summary>
    /// The destination is ignored and a fresh result is returned.
    /// </summary>
    public AutoCompleteResultDto Map(PatientSearchClusterEntity source, AutoCompleteResultDto destination)
    => Map(source);


}
