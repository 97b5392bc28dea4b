/*
 * Patient CRUD on Guid keys plus extra actions, each routed by AutoApiConvention.
 * UpdateWeightAsync becomes PUT .../{id}/weight with its input in the body, and SearchAutoComplete
 * becomes a POST that takes its input from the query.
 */
using Volo.Abp.Application.Services;
using Volo.Abp.Content;

namespace Melteria.UserManagement.Patient;

public interface IPatientAppService : ICrudAppService<PatientDto, Guid, GetPatientListDto, CreateUpdatePatientDto, CreateUpdatePatientDto>
{
    Task<CreateUpdatePatientDto> GetForUpdateAsync(Guid id);
    Task<List<AutoCompleteResultDto>> SearchAutoComplete(string input);
    Task<List<Guid>> GetPatientIdsWithMobileAsync(string input);
    Task ActivateAsync(Guid id);
    Task DeactivateAsync(Guid id);
    Task<PatientDto> UpdateWeightAsync(Guid id, UpdatePatientWeightDto input);
    Task<IRemoteStreamContent> ExportAsync(GetPatientListDto input);
}
