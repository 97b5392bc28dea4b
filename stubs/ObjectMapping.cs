// Stand-in for ABP's Volo.Abp.ObjectMapping and Volo.Abp.AutoMapper packages, which no registry
// serves here: a registered IObjectMapper<TSource, TDestination> maps first, else AutoMapper with
// the profiles the modules add.
using AutoMapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;
using Volo.Abp.ObjectMapping;

namespace Volo.Abp.ObjectMapping
{
    public interface IObjectMapper
    {
        TDestination Map<TSource, TDestination>(TSource source);
        TDestination Map<TSource, TDestination>(TSource source, TDestination destination);
    }

    public interface IObjectMapper<TContext> : IObjectMapper;

    public interface IObjectMapper<in TSource, TDestination>
    {
        TDestination Map(TSource source);
        TDestination Map(TSource source, TDestination destination);
    }

    public class DefaultObjectMapper(IServiceProvider serviceProvider) : IObjectMapper, ITransientDependency
    {
        public TDestination Map<TSource, TDestination>(TSource source)
        {
            if (source == null)
                return default!;
            var mapper = serviceProvider.GetService<IObjectMapper<TSource, TDestination>>();
            return mapper != null ? mapper.Map(source) : serviceProvider.GetRequiredService<IMapper>().Map<TSource, TDestination>(source);
        }

        public TDestination Map<TSource, TDestination>(TSource source, TDestination destination)
        {
            var mapper = serviceProvider.GetService<IObjectMapper<TSource, TDestination>>();
            return mapper != null ? mapper.Map(source, destination) : serviceProvider.GetRequiredService<IMapper>().Map(source, destination);
        }
    }

    public class DefaultObjectMapper<TContext>(IServiceProvider serviceProvider) : DefaultObjectMapper(serviceProvider), IObjectMapper<TContext>;

    public class AbpObjectMappingModule : AbpModule
    {
        public override void PreConfigureServices(ServiceConfigurationContext context)
            => context.Services.ExposeClosedInterfaces(typeof(IObjectMapper<,>));
    }
}

namespace Volo.Abp.AutoMapper
{
    public class AbpAutoMapperOptions
    {
        internal List<Action<IMapperConfigurationExpression>> Configurators { get; } = [];
        internal bool Validate { get; private set; }

        /// <summary>Adds every AutoMapper profile in the module's assembly.</summary>
        public void AddMaps<TModule>(bool validate = false)
        {
            Configurators.Add(configuration => configuration.AddMaps(typeof(TModule).Assembly));
            // Here one validate: true makes AutoMapper assert the whole configuration. ABP
            // validates only the profiles that were added with validate set.
            Validate |= validate;
        }
    }

    [DependsOn(typeof(AbpObjectMappingModule))]
    public class AbpAutoMapperModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddSingleton<IMapper>(serviceProvider =>
            {
                var options = serviceProvider.GetRequiredService<IOptions<AbpAutoMapperOptions>>().Value;
                var configuration = new MapperConfiguration(expression => options.Configurators.ForEach(configure => configure(expression)));
                if (options.Validate)
                    configuration.AssertConfigurationIsValid();
                return configuration.CreateMapper();
            });
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class AbpAutoMapperServiceCollectionExtensions
    {
        public static IServiceCollection AddAutoMapperObjectMapper<TContext>(this IServiceCollection services)
            => services.AddTransient<IObjectMapper<TContext>, DefaultObjectMapper<TContext>>();
    }
}
