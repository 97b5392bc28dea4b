/*
 * Settable coverage plan and provider as nullable ids with names, mirroring
 * ReferringPhysicianCoveragePlanValueObject.
 */
namespace Melteria.UserManagement.ReferringPhysician;

public class ReferringPhysicianCoveragePlanDto
{
    public Guid? ProviderId { get; set; }
    public string ProviderName { get; set; }
    public Guid? CoveragePlanId { get; set; }
    public string CoveragePlanName { get; set; }
}
