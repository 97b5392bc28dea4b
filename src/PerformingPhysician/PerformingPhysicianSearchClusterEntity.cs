/*
 * One searchable string of a performing physician; its values are set only through the
 * constructor, and CleanSearchCluster on the owner removes all entries at once.
 */
using Volo.Abp.Domain.Entities;

namespace Melteria.UserManagement.PerformingPhysician;

public class PerformingPhysicianSearchClusterEntity : Entity<Guid>
{
    public Guid PerformingPhysicianId { get; private set; }
    public string Value { get; private set; }

    protected PerformingPhysicianSearchClusterEntity() { }

    public PerformingPhysicianSearchClusterEntity(Guid id, Guid performingPhysicianId, string value) : base(id)
    {
        PerformingPhysicianId = performingPhysicianId;
        Value = value;
    }
}
