/*
 * Serves the patient export. Filter builds one untracked query from the filters. The count runs
 * that query whole, while the stream reruns it for each batch with keyset paging on Id. Each
 * batch's rows are yielded before the next batch is read, and each new batch resumes after the
 * last Id seen.
 */
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;

namespace Melteria.UserManagement.Patient;

/// <summary>
/// Reads the export rows from the database in Id order, one batch at a time, each batch starting
/// after the last id of the one before.
/// </summary>
public class PatientStreamingService(IRepository<PatientEntity, Guid> repository, IHashFunction hashFunction) : IPatientStreamingService, ITransientDependency
{
    /// <summary>
    /// With 2,500 matches the batches hold 1,000, 1,000 and 500, and the short third batch ends the
    /// stream. With exactly 2,000 matches, a third, empty batch ends it.
    /// </summary>
    private const int BatchSize = 1_000;

    /// <summary>
    /// Ignores LastProcessedId, so after a resume it still counts every match.
    /// </summary>
    public async Task<long> GetEstimatedCountAsync(PatientStreamingFilters filters)
        => await Filter(await repository.GetQueryableAsync(), filters).LongCountAsync();

    public async IAsyncEnumerable<PatientExportData> StreamPatientsAsync(PatientStreamingFilters filters, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Works on a local copy, so the caller's filters are not changed as batches advance.
        var lastProcessedId = filters.LastProcessedId;
        while (true)
        {
            // MobilePhone is an alias of Mobile, so any mobile kind matches; a patient without one
            // gets a null PhoneNumber.
            var batch = await Filter(await repository.GetQueryableAsync(), filters)
                .WhereIf(lastProcessedId != null, x => x.Id > lastProcessedId)
                .OrderBy(x => x.Id)
                .Take(BatchSize)
                .Select(x => new PatientExportData
                {
                    Id = x.Id,
                    Code = x.Code,
                    PlatformUniqueId = x.PlatformUniqueId,
                    FirstName = x.FirstName,
                    LastName = x.LastName,
                    Gender = x.Gender,
                    DateOfBirth = x.DateOfBirth,
                    IsVip = x.IsVip,
                    PhoneNumber = x.PatientContactInfo.Where(c => c.ContactInfoId == ContactInfo.MobilePhone).Select(c => c.Value).FirstOrDefault(),
                    Nationality = x.Nationality.NationalityName,
                    IdentityType = x.IdentityType.IdentityTypeName,
                    IdentityValue = x.IdentityType.IdentityTypeValue
                })
                .ToListAsync(cancellationToken);
            foreach (var row in batch)
                yield return row;
            if (batch.Count < BatchSize)
                yield break;
            // Ids are sorted, so the last Id in the batch is its largest, and the next query
            // starts after it.
            lastProcessedId = batch[^1].Id;
        }
    }

    /// <summary>
    /// An Age of 30 keeps birth dates on or before today minus 30 years and after today minus 31
    /// years, that is, people who are exactly 30 today. Name matches either name part, ignoring
    /// case. PhoneNumber must equal a contact of any kind.
    /// </summary>
    private IQueryable<PatientEntity> Filter(IQueryable<PatientEntity> query, PatientStreamingFilters filters)
        => query.AsNoTracking()
            .WhereIf(!string.IsNullOrWhiteSpace(filters.Name), x => x.FirstName.ToLower().Contains(filters.Name.ToLower()) || x.LastName.ToLower().Contains(filters.Name.ToLower()))
            .WhereIf(!string.IsNullOrWhiteSpace(filters.PhoneNumber), x => x.PatientContactInfo.Any(c => c.Value == filters.PhoneNumber))
            .WhereIf(filters.Age > 0, x => x.DateOfBirth <= DateTime.Today.AddYears(-filters.Age) && x.DateOfBirth > DateTime.Today.AddYears(-filters.Age - 1))
            .WhereIf(!string.IsNullOrWhiteSpace(filters.PlatformUniqueId), new PatientMatchingHashSpecification(filters.PlatformUniqueId, hashFunction).ToExpression())
            .WhereIf(!string.IsNullOrWhiteSpace(filters.Code), x => x.Code == filters.Code)
            .WhereIf(filters.Gender != null, x => x.Gender == filters.Gender)
            .WhereIf(filters.IsVip != null, x => x.IsVip == filters.IsVip);
}
