/*
 * Names one modality group inside a fee calculation by the calculation's id, the group's id and
 * its name. The setters are private, so Create fills it from outside, and it stores its arguments
 * unchecked.
 */
namespace Melteria.UserManagement.PerformingPhysician;

public class ModalityGroupValueObject
{
    public Guid PerformingPhysicianModalityGroupCalculationId { get; private set; }
    public Guid ModalityGroupId { get; private set; }
    public string ModalityGroupName { get; private set; }

    public static ModalityGroupValueObject Create(Guid performingPhysicianModalityGroupCalculationId, Guid modalityGroupId, string modalityGroupName)
        => new()
        {
            PerformingPhysicianModalityGroupCalculationId = performingPhysicianModalityGroupCalculationId,
            ModalityGroupId = modalityGroupId,
            ModalityGroupName = modalityGroupName
        };
}
