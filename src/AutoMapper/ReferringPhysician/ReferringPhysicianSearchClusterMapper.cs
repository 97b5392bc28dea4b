/*
 * Turns a search-cluster hit into an autocomplete entry. It loads the referenced physician and
 * uses the physician's name as display text, keyed by the physician id.
 */
using System;
using Melteria.UserManagement.ReferringPhysician;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.ObjectMapping;

namespace Melteria.UserManagement.AutoMapper.ReferringPhysician;

public class ReferringPhysicianSearchClusterMapper : IObjectMapper<ReferringPhysicianSearchClusterEntity, AutoCompleteResultDto>, ITransientDependency
{
    private IRepository<ReferringPhysicianEntity, Guid> ReferringPhysicianRepository { get; }

    public ReferringPhysicianSearchClusterMapper(IRepository<ReferringPhysicianEntity, Guid> referringPhysicianRepository)
    {
        ReferringPhysicianRepository = referringPhysicianRepository;
    }

    public AutoCompleteResultDto Map(ReferringPhysicianSearchClusterEntity source)
    {
        // This call blocks on the repository through .Result. ABP's GetAsync throws
        // EntityNotFoundException when no physician has the id, and here that exception surfaces
        // wrapped in an AggregateException.
        var referringPhysician = ReferringPhysicianRepository.GetAsync(source.ReferringPhysicianId).Result;
        var destination = new AutoCompleteResultDto()
        {
            Id = source.ReferringPhysicianId,
            DisplayValue = referringPhysician.ReferringPhysicianName
        };

        return destination;
    }

    /// <summary>
    /// The destination is ignored and a new result is returned.
    /// </summary>
    public AutoCompleteResultDto Map(ReferringPhysicianSearchClusterEntity source, AutoCompleteResultDto destination)
    {
        return Map(source);
    }
}
