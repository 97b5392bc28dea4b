/*
 * One fee calculation: an amount, or a percentage when IsPercentage is true, for the listed
 * services.
 */
namespace Melteria.UserManagement.PerformingPhysician;

public class PerformingPhysicianServiceCalculationDto
{
    public Guid PerformingPhysicianId { get; set; }
    public decimal CalculatedValue { get; set; }
    public bool IsPercentage { get; set; }
    public List<ServiceDto> Services { get; set; } = [];
}
