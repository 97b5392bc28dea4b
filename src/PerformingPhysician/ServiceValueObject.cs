/*
 * Names one service inside a fee calculation; the setters are private, so Create fills it from
 * outside, and it stores its three arguments unchecked.
 */
namespace Melteria.UserManagement.PerformingPhysician;

public class ServiceValueObject
{
    public Guid PerformingPhysicianServiceCalculationId { get; private set; }
    public Guid ServiceId { get; private set; }
    public string ServiceName { get; private set; }

    public static ServiceValueObject Create(Guid performingPhysicianServiceCalculationId, Guid serviceId, string serviceName)
        => new() { PerformingPhysicianServiceCalculationId = performingPhysicianServiceCalculationId, ServiceId = serviceId, ServiceName = serviceName };
}
