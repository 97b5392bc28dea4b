using System.Linq.Expressions;
using Volo.Abp.Specifications;

namespace Melteria.UserManagement.Patient;

/// <summary>A patient whose PlatformUniqueId is the value given or its hash.</summary>
public class PatientMatchingHashSpecification(string platformUniqueId, IHashFunction hashFunction) : Specification<PatientEntity>
{
    /// <summary>The hash is computed when a query runs the expression, not when it is built.</summary>
    public override Expression<Func<PatientEntity, bool>> ToExpression()
        => x => x.PlatformUniqueId == platformUniqueId || x.PlatformUniqueId == hashFunction.ComputeHash(platformUniqueId);
}
