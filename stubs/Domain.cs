// Stand-in for ABP's Volo.Abp.Ddd.Domain, Volo.Abp.EntityFrameworkCore, Volo.Abp.Guids,
// Volo.Abp.MultiTenancy and Volo.Abp.Specifications packages, which no registry serves here:
// entity bases, EF Core repositories over the registered DbContext, GUIDs, tenant and specifications.
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Modularity;

namespace Volo.Abp.Domain.Entities
{
    public interface IEntity<TKey>
    {
        TKey Id { get; }
    }

    public abstract class Entity<TKey> : IEntity<TKey>
    {
        public virtual TKey Id { get; protected set; } = default!;

        protected Entity() { }

        protected Entity(TKey id) => Id = id;
    }

    public class EntityNotFoundException(Type entityType, object? id)
        : Exception($"There is no such an entity. Entity type: {entityType.FullName}, id: {id}");
}

namespace Volo.Abp.Domain.Entities.Auditing
{
    public abstract class FullAuditedAggregateRoot<TKey> : Entity<TKey>
    {
        public virtual DateTime CreationTime { get; set; }
        public virtual Guid? CreatorId { get; set; }
        public virtual DateTime? LastModificationTime { get; set; }
        public virtual Guid? LastModifierId { get; set; }
        public virtual bool IsDeleted { get; set; }
        public virtual Guid? DeleterId { get; set; }
        public virtual DateTime? DeletionTime { get; set; }

        protected FullAuditedAggregateRoot() { }

        protected FullAuditedAggregateRoot(TKey id) : base(id) { }
    }
}

namespace Volo.Abp.Domain.Repositories
{
    public interface IReadOnlyRepository<TEntity, TKey> where TEntity : class, IEntity<TKey>
    {
        Task<IQueryable<TEntity>> GetQueryableAsync();
        Task<IQueryable<TEntity>> WithDetailsAsync(params Expression<Func<TEntity, object?>>[] propertySelectors);
        Task<TEntity> GetAsync(TKey id);
        Task<TEntity?> FindAsync(Expression<Func<TEntity, bool>> predicate);
        Task<TEntity?> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate);
        Task<bool> AnyAsync(Expression<Func<TEntity, bool>> predicate);
    }

    public interface IRepository<TEntity, TKey> : IReadOnlyRepository<TEntity, TKey> where TEntity : class, IEntity<TKey>
    {
        Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false);
        Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false);
        Task UpdateManyAsync(IEnumerable<TEntity> entities, bool autoSave = false);
        Task DeleteAsync(TKey id, bool autoSave = false);
    }

    /// <summary>
    /// Repository over the DbContext registered as <see cref="DbContext"/>. Child collections and
    /// value objects come along with every query (the model auto-includes them).
    /// </summary>
    public class EfCoreRepository<TEntity, TKey>(DbContext dbContext) : IRepository<TEntity, TKey>
        where TEntity : class, IEntity<TKey>
    {
        protected DbSet<TEntity> DbSet => dbContext.Set<TEntity>();

        public Task<IQueryable<TEntity>> GetQueryableAsync() => Task.FromResult<IQueryable<TEntity>>(DbSet);

        public Task<IQueryable<TEntity>> WithDetailsAsync(params Expression<Func<TEntity, object?>>[] propertySelectors)
            => Task.FromResult(propertySelectors.Aggregate((IQueryable<TEntity>)DbSet, (query, selector) => query.Include(selector)));

        public async Task<TEntity> GetAsync(TKey id)
            => await DbSet.FirstOrDefaultAsync(e => e.Id!.Equals(id)) ?? throw new EntityNotFoundException(typeof(TEntity), id);

        public Task<TEntity?> FindAsync(Expression<Func<TEntity, bool>> predicate) => DbSet.FirstOrDefaultAsync(predicate);

        public Task<TEntity?> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate) => DbSet.FirstOrDefaultAsync(predicate);

        public Task<bool> AnyAsync(Expression<Func<TEntity, bool>> predicate) => DbSet.AnyAsync(predicate);

        public async Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false)
        {
            // Only CreationTime is set here, from local DateTime.Now at insert time. ABP fills the
            // creation audit fields, including CreatorId from the current user, when the DbContext
            // saves.
            if (entity is FullAuditedAggregateRoot<TKey> audited)
                audited.CreationTime = DateTime.Now;
            await DbSet.AddAsync(entity);
            await SaveIfAsync(autoSave);
            return entity;
        }

        public async Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false)
        {
            await UpdateManyAsync([entity], autoSave);
            return entity;
        }

        public async Task UpdateManyAsync(IEnumerable<TEntity> entities, bool autoSave = false)
        {
            foreach (var entity in entities)
            {
                if (entity is FullAuditedAggregateRoot<TKey> audited)
                    audited.LastModificationTime = DateTime.Now;
                if (dbContext.Entry(entity).State == EntityState.Detached)
                    DbSet.Update(entity);
            }
            await SaveIfAsync(autoSave);
        }

        public async Task DeleteAsync(TKey id, bool autoSave = false)
        {
            var entity = await DbSet.FirstOrDefaultAsync(e => e.Id!.Equals(id));
            if (entity == null)
                return;
            // The row is removed outright, IsDeleted is never set, and no query here filters
            // deleted rows. In ABP a FullAuditedAggregateRoot is soft-deleted and then hidden by
            // the soft-delete filter.
            DbSet.Remove(entity);
            await SaveIfAsync(autoSave);
        }

        private Task SaveIfAsync(bool autoSave) => autoSave ? dbContext.SaveChangesAsync() : Task.CompletedTask;
    }

    [DependsOn(typeof(Volo.Abp.Uow.AbpUnitOfWorkModule))]
    public class AbpDddDomainModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddTransient(typeof(IRepository<,>), typeof(EfCoreRepository<,>));
            context.Services.AddTransient(typeof(IReadOnlyRepository<,>), typeof(EfCoreRepository<,>));
        }
    }
}

namespace Volo.Abp.Guids
{
    public interface IGuidGenerator
    {
        Guid Create();
    }

    /// <summary>
    /// Registered here as the IGuidGenerator, so ids are random GUIDs. ABP's default IGuidGenerator
    /// makes sequential GUIDs.
    /// </summary>
    public class SimpleGuidGenerator : IGuidGenerator, ISingletonDependency
    {
        public Guid Create() => Guid.NewGuid();
    }
}

namespace Volo.Abp.MultiTenancy
{
    public interface IMultiTenant
    {
        Guid? TenantId { get; }
    }

    public interface ICurrentTenant
    {
        Guid? Id { get; }
    }

    /// <summary>The host runs without tenants: the current tenant is always the host (null).</summary>
    public class CurrentTenant : ICurrentTenant, ITransientDependency
    {
        /// <summary>
        /// Always null here. ABP's CurrentTenant gives the tenant resolved for the request or set
        /// with Change.
        /// </summary>
        public Guid? Id => null;
    }
}

namespace Volo.Abp.Specifications
{
    public abstract class Specification<T>
    {
        public abstract Expression<Func<T, bool>> ToExpression();
    }
}
