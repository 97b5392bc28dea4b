namespace Melteria.UserManagement;

/// <summary>
/// The kinds of contact. Each entity names them its own way, so the other names are aliases of
/// one value each.
/// </summary>
public enum ContactInfo
{
    Mobile = 1,
    MobilePhone = Mobile,
    MobileNumber = Mobile,
    Phone = 2,
    Telephone = Phone,
    HomePhone = Phone,
    LandLine = 3,
    Fax = 4,
    Email = 5
}
