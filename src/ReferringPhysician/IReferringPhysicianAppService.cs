/*
 * Declares the referring-physician application service: ABP CRUD over ReferringPhysicianDto keyed
 * by Guid, with one DTO for create and update, plus autocomplete, activation, notes, a select list
 * and a merge call.
 */
using Melteria.Masterdata.PagedResultToSelectTwo;
using Volo.Abp.Application.Services;

namespace Melteria.UserManagement.ReferringPhysician;

public interface IReferringPhysicianAppService : ICrudAppService<ReferringPhysicianDto, Guid, GetReferringPhysicianListDto, CreateUpdateReferringPhysicianDto, CreateUpdateReferringPhysicianDto>
{
    Task<List<AutoCompleteResultDto>> SearchAutoComplete(string input);
    Task ActivateAsync(Guid id);
    Task DeactivateAsync(Guid id);
    Task<string> GetPhysicianNotesAsync(Guid id);
    /// <summary>
    /// Ids come in as strings, not Guids.
    /// </summary>
    Task<List<SelectTwoDto<Guid>>> GetReferringPhysicianSelectListAsync(List<string> ids);
    Task<bool> MergeReferringPhysicianAsync(List<Guid> deActivatedIds, Guid activatedId);
    Task<Guid?> GetPhysicianIdByLinkedUserIdAsync(Guid linkedUserId);
}
