/*
 * One fee calculation: CalculatedValue is an amount, or a percentage when IsPercentage is true,
 * for the listed modality groups.
 */
namespace Melteria.UserManagement.PerformingPhysician;

public class PerformingPhysicianModalityGroupCalculationDto
{
    public Guid PerformingPhysicianId { get; set; }
    public decimal CalculatedValue { get; set; }
    public bool IsPercentage { get; set; }
    public List<ModalityGroupDto> ModalityGroups { get; set; } = [];
}
