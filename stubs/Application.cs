// Stand-in for ABP's Volo.Abp.Ddd.Application and Volo.Abp.Ddd.Application.Contracts packages,
// which no registry serves here: application service and CRUD bases, and the DTO bases with
// paging, sorting and counting.
using System.Linq.Dynamic.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.ObjectMapping;

namespace Volo.Abp.Application.Dtos
{
    public class EntityDto<TKey>
    {
        public TKey Id { get; set; } = default!;
    }

    public class FullAuditedEntityDto<TKey> : EntityDto<TKey>
    {
        public DateTime CreationTime { get; set; }
        public Guid? CreatorId { get; set; }
        public DateTime? LastModificationTime { get; set; }
        public Guid? LastModifierId { get; set; }
        public bool IsDeleted { get; set; }
        public Guid? DeleterId { get; set; }
        public DateTime? DeletionTime { get; set; }
    }

    public class PagedAndSortedResultRequestDto
    {
        public string? Sorting { get; set; }
        public int SkipCount { get; set; }
        /// <summary>
        /// No upper bound is checked here, unlike ABP, whose paged request rejects a MaxResultCount
        /// above its MaxMaxResultCount during validation.
        /// </summary>
        public int MaxResultCount { get; set; } = 10;
    }

    public class PagedResultDto<T>(long totalCount, IReadOnlyList<T> items)
    {
        public long TotalCount { get; set; } = totalCount;
        public IReadOnlyList<T> Items { get; set; } = items;
    }
}

namespace Volo.Abp.Application.Services
{
    public interface IApplicationService;

    public interface ICrudAppService<TEntityDto, in TKey, in TGetListInput, in TCreateInput, in TUpdateInput> : IApplicationService
    {
        Task<TEntityDto> GetAsync(TKey id);
        Task<PagedResultDto<TEntityDto>> GetListAsync(TGetListInput input);
        Task<TEntityDto> CreateAsync(TCreateInput input);
        Task<TEntityDto> UpdateAsync(TKey id, TUpdateInput input);
        Task DeleteAsync(TKey id);
    }

    public abstract class ApplicationService : IApplicationService, ITransientDependency
    {
        /// <summary>Set by the factory that AbpDddApplicationModule registers for each service.</summary>
        public IAbpLazyServiceProvider LazyServiceProvider { get; set; } = default!;

        protected Type? ObjectMapperContext { get; set; }

        protected Type? LocalizationResource { get; set; }

        protected IObjectMapper ObjectMapper => LazyServiceProvider.LazyGetService<IObjectMapper>(serviceProvider =>
            ObjectMapperContext == null
                ? serviceProvider.GetRequiredService<IObjectMapper>()
                : serviceProvider.GetRequiredService(typeof(IObjectMapper<>).MakeGenericType(ObjectMapperContext)));

        protected IGuidGenerator GuidGenerator => LazyServiceProvider.LazyGetRequiredService<IGuidGenerator>();

        protected ICurrentTenant CurrentTenant => LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>();
    }

    /// <summary>
    /// This stub checks no permission policies, unlike ABP's CrudAppService, which checks the get,
    /// list, create, update and delete policy names, where set, before each operation.
    /// </summary>
    public abstract class CrudAppService<TEntity, TEntityDto, TKey, TGetListInput, TCreateInput, TUpdateInput>(IRepository<TEntity, TKey> repository)
        : ApplicationService, ICrudAppService<TEntityDto, TKey, TGetListInput, TCreateInput, TUpdateInput>
        where TEntity : class, IEntity<TKey>
    {
        protected IRepository<TEntity, TKey> Repository { get; } = repository;

        public virtual async Task<TEntityDto> GetAsync(TKey id) => MapToGetOutputDto(await GetEntityByIdAsync(id));

        public virtual async Task<PagedResultDto<TEntityDto>> GetListAsync(TGetListInput input)
        {
            var query = await CreateFilteredQueryAsync(input);
            var totalCount = await query.CountAsync();
            var entities = await ApplyPaging(ApplySorting(query, input), input).ToListAsync();
            return new PagedResultDto<TEntityDto>(totalCount, entities.Select(MapToGetOutputDto).ToList());
        }

        public virtual async Task<TEntityDto> CreateAsync(TCreateInput input)
        {
            // The mapped entity keeps whatever Id the mapper gives it, unlike ABP, whose
            // CrudAppService fills an empty Guid Id from GuidGenerator before insert.
            var entity = ObjectMapper.Map<TCreateInput, TEntity>(input);
            TryToSetTenantId(entity);
            await Repository.InsertAsync(entity, autoSave: true);
            return MapToGetOutputDto(entity);
        }

        public virtual async Task<TEntityDto> UpdateAsync(TKey id, TUpdateInput input)
        {
            var entity = await GetEntityByIdAsync(id);
            ObjectMapper.Map(input, entity);
            await Repository.UpdateAsync(entity, autoSave: true);
            return MapToGetOutputDto(entity);
        }

        public virtual Task DeleteAsync(TKey id) => Repository.DeleteAsync(id);

        protected virtual Task<TEntity> GetEntityByIdAsync(TKey id) => Repository.GetAsync(id);

        protected virtual Task<IQueryable<TEntity>> CreateFilteredQueryAsync(TGetListInput input) => Repository.GetQueryableAsync();

        /// <summary>The input's Sorting, else the newest first.</summary>
        protected virtual IQueryable<TEntity> ApplySorting(IQueryable<TEntity> query, TGetListInput input)
            => query.OrderBy(input is PagedAndSortedResultRequestDto { Sorting.Length: > 0 } sorted ? sorted.Sorting
                : typeof(TEntity).GetProperty("CreationTime") != null ? "CreationTime desc" : "Id desc");

        protected virtual IQueryable<TEntity> ApplyPaging(IQueryable<TEntity> query, TGetListInput input)
            => input is PagedAndSortedResultRequestDto paged ? query.Skip(paged.SkipCount).Take(paged.MaxResultCount) : query;

        protected virtual TEntityDto MapToGetOutputDto(TEntity entity) => ObjectMapper.Map<TEntity, TEntityDto>(entity);

        protected virtual void TryToSetTenantId(TEntity entity)
        {
            if (entity is IMultiTenant && CurrentTenant.Id != null)
                typeof(TEntity).GetProperty(nameof(IMultiTenant.TenantId))!.SetValue(entity, CurrentTenant.Id);
        }
    }
}

namespace Volo.Abp.Application
{
    [DependsOn(typeof(Volo.Abp.Domain.Repositories.AbpDddDomainModule), typeof(AbpObjectMappingModule))]
    public class AbpDddApplicationModule : AbpModule
    {
        /// <summary>
        /// Microsoft DI does no property injection: each application service is registered again
        /// with a factory that fills its LazyServiceProvider.
        /// </summary>
        public override void PostConfigureServices(ServiceConfigurationContext context)
        {
            var services = context.Services;
            for (var i = 0; i < services.Count; i++)
            {
                if (services[i].ImplementationType is not { } type || !typeof(ApplicationService).IsAssignableFrom(type))
                    continue;
                services[i] = new ServiceDescriptor(services[i].ServiceType, serviceProvider =>
                {
                    var service = (ApplicationService)ActivatorUtilities.CreateInstance(serviceProvider, type);
                    service.LazyServiceProvider = serviceProvider.GetRequiredService<IAbpLazyServiceProvider>();
                    return service;
                }, services[i].Lifetime);
            }
        }
    }
}
