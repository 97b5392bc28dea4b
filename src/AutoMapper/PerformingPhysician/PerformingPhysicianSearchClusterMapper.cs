/*
 * Turns a search-cluster row into an autocomplete entry. The id comes from the row, and the
 * display text is the name of the physician loaded from the repository by that id.
 */
using Melteria.UserManagement.PerformingPhysician;
using System;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.ObjectMapping;

namespace Melteria.UserManagement.AutoMapper.PerformingPhysician;

public class PerformingPhysicianSearchClusterMapper : IObjectMapper<PerformingPhysicianSearchClusterEntity, AutoCompleteResultDto>, ITransientDependency
{
    private IRepository<PerformingPhysicianEntity, Guid> PerformingPhysicianRepository { get; }
    public PerformingPhysicianSearchClusterMapper(
        IRepository<PerformingPhysicianEntity, Guid> performingPhysicianRepository)
    {
        PerformingPhysicianRepository = performingPhysicianRepository;
    }
    public AutoCompleteResultDto Map(PerformingPhysicianSearchClusterEntity source)
    {
        // Blocks on GetAsync through Result; ABP's GetAsync throws when no entity has the id, so a
        // row pointing at a missing physician makes the mapping throw.
        var performingPhysician = PerformingPhysicianRepository.GetAsync(source.PerformingPhysicianId).Result;
        var destination = new AutoCompleteResultDto
        {
            Id = source.PerformingPhysicianId,
            DisplayValue = performingPhysician.PerformingPhysicianName
        };
        return destination;
    }
    public AutoCompleteResultDto Map(PerformingPhysicianSearchClusterEntity source, AutoCompleteResultDto destination)
    {
        // The destination is ignored; the result is rebuilt from the source.
        return Map(source);
    }
}
