/*
 * One modality group of a fee calculation: calculation id, group Id and name.
 */
namespace Melteria.UserManagement.PerformingPhysician;

public class ModalityGroupDto
{
    public Guid ModalityGroupCalculationId { get; set; }
    public Guid Id { get; set; }
    public string Name { get; set; }
}
