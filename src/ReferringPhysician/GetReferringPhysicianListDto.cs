/*
 * Paged, sorted list request for referring physicians with a name, codes and ids.
 */
using Volo.Abp.Application.Dtos;

namespace Melteria.UserManagement.ReferringPhysician;

public class GetReferringPhysicianListDto : PagedAndSortedResultRequestDto
{
    public string Name { get; set; }
    public List<string> Codes { get; set; }
    public List<Guid> Ids { get; set; }
}
