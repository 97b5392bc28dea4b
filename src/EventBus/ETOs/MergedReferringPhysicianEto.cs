/*
 * Event data for a merge: one id kept active and the other ids deactivated.
 */
namespace Melteria.UserManagement.EventBus.ETOs;

public class MergedReferringPhysicianEto
{
    public Guid? TenantId { get; set; }
    public Guid ActivatedId { get; set; }
    public List<Guid> DeActivatedIds { get; set; }
    public string PhysicianName { get; set; }
}
