/*
 * Declares the performing-physician application service: ABP CRUD over PerformingPhysicianDto
 * keyed by Guid, with one DTO as both create and update input, plus autocomplete, two Guid select
 * lists and activation by id.
 */
using Melteria.Masterdata.PagedResultToSelectTwo;
using Volo.Abp.Application.Services;

namespace Melteria.UserManagement.PerformingPhysician;

public interface IPerformingPhysicianAppService : ICrudAppService<PerformingPhysicianDto, Guid, GetPerformingPhysicianListDto, CreateUpdatePerformingPhysicianDto, CreateUpdatePerformingPhysicianDto>
{
    Task<List<AutoCompleteResultDto>> SearchAutoComplete(string input);
    Task<List<SelectTwoDto<Guid>>> GetSelectTwoListAsync();
    Task<List<SelectTwoDto<Guid>>> GetSelectTwoListUserIdsAsync();
    Task ActivateAsync(Guid id);
    Task DeactivateAsync(Guid id);
}
