/*
 * Query for listing and export: the filters below, plus paging and sorting inherited from
 * PagedAndSortedResultRequestDto.
 */
using Volo.Abp.Application.Dtos;

namespace Melteria.UserManagement.Patient;

public class GetPatientListDto : PagedAndSortedResultRequestDto
{
    public string Name { get; set; }
    /// <summary>
    /// Unlike the streaming filters, IsVip, Age and Gender are not nullable, so each always carries
    /// a value: false or 0 when absent.
    /// </summary>
    public bool IsVip { get; set; }
    public string PhoneNumber { get; set; }
    public int Age { get; set; }
    public Gender Gender { get; set; }
    public string PlatformUniqueId { get; set; }
    public string Code { get; set; }
    /// <summary>The export starts after this id.</summary>
    public Guid? LastProcessedId { get; set; }
}
