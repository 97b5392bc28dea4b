/*
 * Settable user id and full name; the entity keeps them in
 * ReferringPhysicianResponsibleSalesValueObject.
 */
namespace Melteria.UserManagement.ReferringPhysician;

public class ReferringPhysicianResponsibleSales
{
    public Guid? UserId { get; set; }
    public string UserFullName { get; set; }
}
