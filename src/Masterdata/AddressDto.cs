/*
 * Address data set through the primary constructor. The region id is a nullable Guid, and every
 * property stays writable.
 */
namespace Melteria.Masterdata.Shared;

public class AddressDto(Guid? regionId, string regionName, string cityName, string stateName, string countryName)
{
    public Guid? RegionId { get; set; } = regionId;
    public string RegionName { get; set; } = regionName;
    public string CityName { get; set; } = cityName;
    public string StateName { get; set; } = stateName;
    public string CountryName { get; set; } = countryName;
}
