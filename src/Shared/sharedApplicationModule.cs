/*
 * Empty ABP module: no dependencies and no configuration.
 */
using Volo.Abp.Modularity;

namespace Melteria.Shared;

public class sharedApplicationModule : AbpModule;
