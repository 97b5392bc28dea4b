// Stand-in for ABP's Volo.Abp.Uow and Volo.Abp.EventBus packages, which no registry serves here:
// a unit of work as a transaction on the registered DbContext, and an in-process distributed
// event bus whose handlers come from DI.
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;
using Volo.Abp.Uow;

namespace Volo.Abp.Uow
{
    public interface IUnitOfWork : IDisposable
    {
        Task SaveChangesAsync();
        Task CompleteAsync();
        Task RollbackAsync();
        void OnCompleted(Func<Task> handler);
    }

    public interface IUnitOfWorkManager
    {
        IUnitOfWork? Current { get; }
        IUnitOfWork Begin(bool requiresNew = false, bool isTransactional = false);
    }

    /// <summary>
    /// One stack of units of work per scope, all on the scope's DbContext. A transactional unit of
    /// work opens a transaction unless one is open already; then it joins that one.
    /// </summary>
    public class UnitOfWorkManager(DbContext dbContext) : IUnitOfWorkManager, IScopedDependency
    {
        public IUnitOfWork? Current { get; private set; }

        public IUnitOfWork Begin(bool requiresNew = false, bool isTransactional = false)
        {
            var transaction = isTransactional && dbContext.Database.CurrentTransaction == null
                ? dbContext.Database.BeginTransaction()
                : null;
            return Current = new UnitOfWork(this, Current, dbContext, transaction);
        }

        private sealed class UnitOfWork(UnitOfWorkManager manager, IUnitOfWork? outer, DbContext dbContext, IDbContextTransaction? transaction) : IUnitOfWork
        {
            private readonly List<Func<Task>> completedHandlers = [];

            public Task SaveChangesAsync() => dbContext.SaveChangesAsync();

            public async Task CompleteAsync()
            {
                await dbContext.SaveChangesAsync();
                if (transaction != null)
                    await transaction.CommitAsync();
                foreach (var handler in completedHandlers)
                    await handler();
            }

            public async Task RollbackAsync()
            {
                if (transaction != null)
                    await transaction.RollbackAsync();
                dbContext.ChangeTracker.Clear();
            }

            public void OnCompleted(Func<Task> handler) => completedHandlers.Add(handler);

            public void Dispose()
            {
                transaction?.Dispose();
                manager.Current = outer;
            }
        }
    }

    public class AbpUnitOfWorkModule : AbpModule;
}

namespace Volo.Abp.EventBus.Distributed
{
    public interface IDistributedEventHandler<in TEvent>
    {
        Task HandleEventAsync(TEvent eventData);
    }

    public interface IDistributedEventBus
    {
        Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true) where TEvent : class;
    }

    /// <summary>
    /// Calls every registered handler in this process. With onUnitOfWorkComplete the call waits
    /// until the current unit of work completes, and is dropped if it never does.
    /// </summary>
    public class LocalDistributedEventBus(IServiceProvider serviceProvider, IUnitOfWorkManager unitOfWorkManager)
        : IDistributedEventBus, ITransientDependency
    {
        public Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true) where TEvent : class
        {
            if (!onUnitOfWorkComplete || unitOfWorkManager.Current == null)
                return TriggerHandlersAsync(eventData);
            unitOfWorkManager.Current.OnCompleted(() => TriggerHandlersAsync(eventData));
            return Task.CompletedTask;
        }

        private async Task TriggerHandlersAsync<TEvent>(TEvent eventData)
        {
            foreach (var handler in serviceProvider.GetServices<IDistributedEventHandler<TEvent>>())
                await handler.HandleEventAsync(eventData);
        }
    }

    [DependsOn(typeof(AbpUnitOfWorkModule))]
    public class AbpEventBusModule : AbpModule
    {
        public override void PreConfigureServices(ServiceConfigurationContext context)
            => context.Services.ExposeClosedInterfaces(typeof(IDistributedEventHandler<>));
    }
}

namespace Volo.Abp.Domain.Entities.Events.Distributed
{
    public class EntityCreatedEto<TEntityEto>(TEntityEto entity)
    {
        public TEntityEto Entity { get; } = entity;
    }

    public class EntityUpdatedEto<TEntityEto>(TEntityEto entity)
    {
        public TEntityEto Entity { get; } = entity;
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class ExposeClosedInterfacesExtensions
    {
        /// <summary>Registers each service also under the closed forms of the given open generic interface it implements.</summary>
        public static void ExposeClosedInterfaces(this IServiceCollection services, Type openInterface)
            => services.OnExposing(context => context.ExposedTypes.AddRange(context.ImplementationType.GetInterfaces()
                .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == openInterface)
                .Select(i => new ServiceIdentifier(i))));
    }
}
