/*
 * Create and update events both go to StoreAsync, which looks the user up by Id. It then either
 * inserts a newly mapped entity or maps the event onto the stored one and updates it. So an update
 * for a user not yet stored inserts it, and a repeated create overwrites the stored copy.
 */
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities.Events.Distributed;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Users;

namespace Melteria.UserManagement.UserStorage;

/// <summary>Copies each login user that is created or updated into LocalUserEntity.</summary>
public class LocalUserSynchronizer(IRepository<LocalUserEntity, Guid> repository, IObjectMapper objectMapper)
    : IDistributedEventHandler<EntityCreatedEto<UserEto>>, IDistributedEventHandler<EntityUpdatedEto<UserEto>>, ITransientDependency
{
    public Task HandleEventAsync(EntityCreatedEto<UserEto> eventData) => StoreAsync(eventData.Entity);

    public Task HandleEventAsync(EntityUpdatedEto<UserEto> eventData) => StoreAsync(eventData.Entity);

    private async Task StoreAsync(UserEto user)
    {
        var localUser = await repository.FindAsync(x => x.Id == user.Id);
        if (localUser == null)
            await repository.InsertAsync(objectMapper.Map<UserEto, LocalUserEntity>(user), autoSave: true);
        else
            await repository.UpdateAsync(objectMapper.Map(user, localUser), autoSave: true);
    }
}
