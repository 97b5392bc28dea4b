/*
 * Body of the weight update; Weight may be null.
 */
namespace Melteria.UserManagement.Patient;

public class UpdatePatientWeightDto
{
    public double? Weight { get; set; }
}
