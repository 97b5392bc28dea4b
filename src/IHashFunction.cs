/*
 * Hashes a string to text; the patient filter compares PlatformUniqueId with it.
 */
namespace Melteria.UserManagement;

public interface IHashFunction
{
    string ComputeHash(string value);
}
