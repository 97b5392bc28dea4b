using AutoMapper;
using Melteria.UserManagement.PerformingPhysician;
using Melteria.UserManagement.Patient;
using Melteria.UserManagement.ReferringPhysician;
using Melteria.UserManagement.UserStorage;

namespace Melteria.UserManagement;

/* You can configure your AutoMapper mapping configuration here.
 * Alternatively, you can split your mapping configurations
 * into multiple profile classes for a better organization. */
public class UserManagementApplicationAutoMapperProfile : Profile
{
    public UserManagementApplicationAutoMapperProfile()
    {
        // ReverseMap makes each pair work both ways, so the same map serves both
        // stored-to-transfer and transfer-to-stored directions.
        CreateMap<CreateUpdateReferringPhysicianDto, ReferringPhysicianEntity>()
        .ReverseMap();
        CreateMap<ReferringPhysicianContactInfoEntity, ReferringPhysicianContactInfoDto>()
        .ReverseMap();
        CreateMap<PerformingPhysicianContactInfoEntity, PerformingPhysicianContactInfoDto>()
        .ReverseMap();
        CreateMap<PatientContactInfoEntity, PatientContactInfoDto>()
        .ReverseMap();

        // Three source types feed LocalUserEntity. Each needs its own map, because AutoMapper
        // picks the map by the exact source and destination types.
        CreateMap<Melteria.LocalUserEto, LocalUserEntity>().ReverseMap();
        CreateMap<LocalUserEntity, UserStorageDto>().ReverseMap();
        CreateMap<Volo.Abp.Users.UserEto, LocalUserEntity>().ReverseMap();



    }

}
