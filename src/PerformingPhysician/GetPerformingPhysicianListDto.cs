/*
 * Paged and sorted list request for performing physicians, adding a name and a code.
 */
using Volo.Abp.Application.Dtos;

namespace Melteria.UserManagement.PerformingPhysician;

public class GetPerformingPhysicianListDto : PagedAndSortedResultRequestDto
{
    public string Name { get; set; }
    public string Code { get; set; }
}
