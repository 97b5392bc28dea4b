/*
 * ABP module whose only setup is loading UserManagementDomainModule first.
 */
using Volo.Abp.Modularity;

namespace Melteria.UserManagement;

[DependsOn(typeof(UserManagementDomainModule))]
public class UserManagementApplicationContractsModule : AbpModule;
