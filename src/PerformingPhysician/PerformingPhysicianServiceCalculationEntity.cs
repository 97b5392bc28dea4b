/*
 * Built with Create, which draws its own Guid; each ServiceValueObject should then be created with
 * that Id before AddServices adds it.
 */
using Volo.Abp.Domain.Entities;

namespace Melteria.UserManagement.PerformingPhysician;

/// <summary>The physician's fee for a set of services: an amount or a percentage.</summary>
public class PerformingPhysicianServiceCalculationEntity : Entity<Guid>
{
    public Guid PerformingPhysicianId { get; private set; }
    public decimal CalculatedValue { get; private set; }
    public bool IsPercentage { get; private set; }
    public ICollection<ServiceValueObject> Services { get; private set; } = [];

    protected PerformingPhysicianServiceCalculationEntity() { }

    private PerformingPhysicianServiceCalculationEntity(Guid id) : base(id) { }

    /// <summary>
    /// Values are stored unchecked, zero and negatives included.
    /// </summary>
    public static PerformingPhysicianServiceCalculationEntity Create(Guid performingPhysicianId, decimal calculatedValue, bool isPercentage)
        => new(Guid.NewGuid()) { PerformingPhysicianId = performingPhysicianId, CalculatedValue = calculatedValue, IsPercentage = isPercentage };

    /// <summary>
    /// Appends without clearing, unlike the physician's AddServices, which replaces the whole list.
    /// </summary>
    public void AddServices(List<ServiceValueObject> services) => services.ForEach(Services.Add);
}
