/*
 * Stored by number; the default value 0 names neither member.
 */
namespace Melteria.UserManagement;

public enum Gender
{
    Male = 1,
    Female = 2
}
