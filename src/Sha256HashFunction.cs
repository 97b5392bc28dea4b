using System.Security.Cryptography;
using System.Text;
using Volo.Abp.DependencyInjection;

namespace Melteria.UserManagement;

/// <summary>Lower-case hex of the SHA-256 of the UTF-8 text: 64 characters, a PACS patient id's limit.</summary>
public class Sha256HashFunction : IHashFunction, ISingletonDependency
{
    public string ComputeHash(string value) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
