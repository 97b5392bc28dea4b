/*
 * Holds an optional user id and full name, set only through Create, which stores both as given.
 */
namespace Melteria.UserManagement.ReferringPhysician;

public class ReferringPhysicianResponsibleSalesValueObject
{
    public Guid? UserId { get; private set; }
    public string UserFullName { get; private set; }

    public static ReferringPhysicianResponsibleSalesValueObject Create(Guid? userId, string userFullName)
        => new() { UserId = userId, UserFullName = userFullName };
}
