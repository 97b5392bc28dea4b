/*
 * A patient's address, stored in the patient row as an owned type. Private setters leave Create
 * and EF Core as the only writers, and unlike the DTOs, RegionId is never null.
 */
namespace Melteria.UserManagement.Patient;

public class PatientAddressValueObject
{
    public Guid RegionId { get; private set; }
    public string RegionName { get; private set; }
    public string CityName { get; private set; }
    public string StateName { get; private set; }
    public string CountryName { get; private set; }

    public static PatientAddressValueObject Create(Guid regionId, string regionName, string cityName, string stateName, string countryName)
        => new() { RegionId = regionId, RegionName = regionName, CityName = cityName, StateName = stateName, CountryName = countryName };
}
