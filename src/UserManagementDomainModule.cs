/*
 * ABP module that loads the DDD domain and event bus modules first and adds nothing more.
 */
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Modularity;

namespace Melteria.UserManagement;

[DependsOn(typeof(AbpDddDomainModule), typeof(AbpEventBusModule))]
public class UserManagementDomainModule : AbpModule;
