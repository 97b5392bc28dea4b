/*
 * Request body for creating or updating a performing physician; unlike PerformingPhysicianDto it
 * carries Password and has no Code, IsActive or audit fields.
 */
namespace Melteria.UserManagement.PerformingPhysician;

public class CreateUpdatePerformingPhysicianDto
{
    public string PerformingPhysicianName { get; set; }
    public string SecondaryLanguageName { get; set; }
    public string UserName { get; set; }
    public string Email { get; set; }
    public string Speciality { get; set; }
    public string Password { get; set; }
    public string Notes { get; set; }
    public Guid? LinkedUserId { get; set; }
    /// <summary>
    /// Defaults to empty, while the two fee lists below default to null.
    /// </summary>
    public List<PerformingPhysicianContactInfoDto> PerformingPhysicianContactInfoDto { get; set; } = [];
    public List<PerformingPhysicianModalityGroupCalculationDto> PerformingPhysicianModalityGroups { get; set; }
    public List<PerformingPhysicianServiceCalculationDto> PerformingPhysicianServices { get; set; }
}
