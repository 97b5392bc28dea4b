/*
 * Built with Create, which draws its own Guid; each ModalityGroupValueObject should then be
 * created with that Id before AddModalityGroups adds it.
 */
using Volo.Abp.Domain.Entities;

namespace Melteria.UserManagement.PerformingPhysician;

/// <summary>The physician's fee for a set of modality groups: an amount or a percentage.</summary>
public class PerformingPhysicianModalityGroupCalculationEntity : Entity<Guid>
{
    public Guid PerformingPhysicianId { get; private set; }
    public decimal CalculatedValue { get; private set; }
    public bool IsPercentage { get; private set; }
    public ICollection<ModalityGroupValueObject> ModalityGroups { get; private set; } = [];

    protected PerformingPhysicianModalityGroupCalculationEntity() { }

    private PerformingPhysicianModalityGroupCalculationEntity(Guid id) : base(id) { }

    /// <summary>
    /// Values are stored unchecked: a percentage of 150 is kept as given.
    /// </summary>
    public static PerformingPhysicianModalityGroupCalculationEntity Create(Guid performingPhysicianId, decimal calculatedValue, bool isPercentage)
        => new(Guid.NewGuid()) { PerformingPhysicianId = performingPhysicianId, CalculatedValue = calculatedValue, IsPercentage = isPercentage };

    /// <summary>
    /// Appends without clearing or checking for duplicates, unlike the physician's
    /// AddModalityGroups, which replaces.
    /// </summary>
    public void AddModalityGroups(List<ModalityGroupValueObject> modalityGroups) => modalityGroups.ForEach(ModalityGroups.Add);
}
