/*
 * One service of a fee calculation: calculation id, service Id and name.
 */
namespace Melteria.UserManagement.PerformingPhysician;

public class ServiceDto
{
    public Guid ServiceCalculationId { get; set; }
    public Guid Id { get; set; }
    public string Name { get; set; }
}
