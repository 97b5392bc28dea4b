/*
 * Maps the ABP Identity tables, local users, patients and both kinds of physician onto PostgreSQL.
 * OnModelCreating configures each entity by hand. A final pass over all entity types then turns
 * off key generation for Guid ids and eager-loads every collection that is not owned. As a result,
 * reading an aggregate brings its children, and a child added in code is inserted.
 */
using Melteria.UserManagement.Patient;
using Melteria.UserManagement.PerformingPhysician;
using Melteria.UserManagement.ReferringPhysician;
using Melteria.UserManagement.UserStorage;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Volo.Abp.Identity.EntityFrameworkCore;

namespace Melteria.UserManagement.EntityFrameworkCore;

/// <summary>
/// The module's tables on PostgreSQL. Value objects are owned; child collections load with their
/// aggregate. Physician codes come from a sequence when a row is inserted: PP1, PP2, … and RP1, RP2, …
/// </summary>
public class UserManagementDbContext(DbContextOptions<UserManagementDbContext> options) : DbContext(options)
{
    /// <summary>
    /// Every DateTime property maps to a PostgreSQL timestamp column without a time zone.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder builder)
        => builder.Properties<DateTime>().HaveColumnType("timestamp without time zone");

    protected override void OnModelCreating(ModelBuilder builder)
    {
        builder.ConfigureIdentity();
        builder.Entity<LocalUserEntity>().ToTable("LocalUsers");

        builder.Entity<PatientEntity>(patient =>
        {
            patient.ToTable("Patients");
            // The password goes only to the login user, which keeps its hash.
            patient.Ignore(x => x.Password);
            patient.OwnsOne(x => x.Nationality);
            patient.OwnsOne(x => x.Address);
            patient.OwnsOne(x => x.IdentityType);
            // The patient constructor always makes IdentityType and Title. Marking them required
            // makes them read back as objects even when all their columns are null, whereas the
            // optional Nationality and Address come back null.
            patient.Navigation(x => x.IdentityType).IsRequired();
            patient.OwnsOne(x => x.Title);
            patient.Navigation(x => x.Title).IsRequired();
            // Contact rows point to their patient through PatientId, with no navigation back.
            patient.HasMany(x => x.PatientContactInfo).WithOne().HasForeignKey(x => x.PatientId);
            patient.HasMany(x => x.PatientSearchCluster).WithOne().HasForeignKey(x => x.PatientId);
        });

        builder.HasSequence<long>("PerformingPhysicianCodes");
        builder.Entity<PerformingPhysicianEntity>(physician =>
        {
            physician.ToTable("PerformingPhysicians");
            // The column default runs only when an insert leaves Code unset: the sequence's third
            // value gives PP3. A Code set in code is written as given.
            physician.Property(x => x.Code).HasDefaultValueSql("'PP' || nextval('\"PerformingPhysicianCodes\"')");
            physician.HasMany(x => x.PerformingPhysicianContactInfo).WithOne().HasForeignKey(x => x.PerformingPhysicianId);
            physician.HasMany(x => x.PerformingPhysicianSearchCluster).WithOne().HasForeignKey(x => x.PerformingPhysicianId);
            physician.HasMany(x => x.ModalityGroups).WithOne().HasForeignKey(x => x.PerformingPhysicianId);
            physician.HasMany(x => x.Services).WithOne().HasForeignKey(x => x.PerformingPhysicianId);
        });
        // Calculation entities own their groups and services, so those rows live and die with
        // their owner, in tables of their own.
        builder.Entity<PerformingPhysicianModalityGroupCalculationEntity>()
            .OwnsMany(x => x.ModalityGroups, group => group.WithOwner().HasForeignKey(x => x.PerformingPhysicianModalityGroupCalculationId));
        builder.Entity<PerformingPhysicianServiceCalculationEntity>()
            .OwnsMany(x => x.Services, service => service.WithOwner().HasForeignKey(x => x.PerformingPhysicianServiceCalculationId));

        builder.HasSequence<long>("ReferringPhysicianCodes");
        builder.Entity<ReferringPhysicianEntity>(physician =>
        {
            physician.ToTable("ReferringPhysicians");
            physician.Property(x => x.Code).HasDefaultValueSql("'RP' || nextval('\"ReferringPhysicianCodes\"')");
            physician.OwnsOne(x => x.Address);
            physician.Navigation(x => x.Address).IsRequired();
            physician.OwnsOne(x => x.CoveragePlan);
            physician.OwnsOne(x => x.ResponsibleSales);
            physician.HasMany(x => x.ReferringPhysicianContactInfo).WithOne().HasForeignKey(x => x.ReferringPhysicianId);
            physician.HasMany(x => x.ReferringPhysicianSearchCluster).WithOne().HasForeignKey(x => x.ReferringPhysicianId);
        });

        // This pass runs after every entity is configured, so it sees all of them. Only a property
        // typed exactly Guid matches, not Guid?.
        foreach (var entityType in builder.Model.GetEntityTypes())
        {
            // Ids are made by the code, so a new child found in a collection is inserted.
            if (entityType.FindProperty("Id") is { ClrType.Name: nameof(Guid) } id)
                id.ValueGenerated = ValueGenerated.Never;
            // Owned collections already load with their owner, so only plain one-to-many
            // collections are marked.
            foreach (var navigation in entityType.GetDeclaredNavigations().Where(n => n.IsCollection && !n.ForeignKey.IsOwnership))
                navigation.SetIsEagerLoaded(true);
        }
    }
}
