/*
 * One searchable string of a referring physician; its values are set only through the constructor,
 * and the owner's CleanSearchCluster removes all entries at once.
 */
using Volo.Abp.Domain.Entities;

namespace Melteria.UserManagement.ReferringPhysician;

public class ReferringPhysicianSearchClusterEntity : Entity<Guid>
{
    public Guid ReferringPhysicianId { get; private set; }
    public string Value { get; private set; }

    protected ReferringPhysicianSearchClusterEntity() { }

    public ReferringPhysicianSearchClusterEntity(Guid id, Guid referringPhysicianId, string value) : base(id)
    {
        ReferringPhysicianId = referringPhysicianId;
        Value = value;
    }
}
