namespace Melteria.UserManagement;

/// <summary>Makes a patient's PACS identifier (its PlatformUniqueId) from its code.</summary>
public class PacsIdentifierGenerator(string code)
{
    public string HashPatient() => new Sha256HashFunction().ComputeHash(code);
}
