/*
 * Holds a referring physician's coverage plan and its provider as nullable ids with names. The
 * private setters leave Create as the way to fill it, and it stores nulls as given.
 */
namespace Melteria.UserManagement.ReferringPhysician;

public class ReferringPhysicianCoveragePlanValueObject
{
    public Guid? ProviderId { get; private set; }
    public string ProviderName { get; private set; }
    public Guid? CoveragePlanId { get; private set; }
    public string CoveragePlanName { get; private set; }

    public static ReferringPhysicianCoveragePlanValueObject Create(Guid? providerId, string providerName, Guid? coveragePlanId, string coveragePlanName)
        => new() { ProviderId = providerId, ProviderName = providerName, CoveragePlanId = coveragePlanId, CoveragePlanName = coveragePlanName };
}
