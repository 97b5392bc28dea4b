// Stand-in for ABP's identity module (Volo.Abp.Identity.*, Volo.Abp.Users.Abstractions), the
// sign-in server's user store, which no registry serves here: users kept in the same database
// with unique user names and hashed passwords; creating or updating one publishes its UserEto.
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Events.Distributed;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Guids;
using Volo.Abp.Users;

namespace Volo.Abp.Users
{
    public class UserEto
    {
        public Guid Id { get; set; }
        public Guid? TenantId { get; set; }
        public string UserName { get; set; } = default!;
        public string? Name { get; set; }
        public string? Surname { get; set; }
        public bool IsActive { get; set; }
        public string? Email { get; set; }
        public string? PhoneNumber { get; set; }
    }
}

namespace Volo.Abp.Identity
{
    public class IdentityUser : Entity<Guid>
    {
        public IdentityUser(Guid id) : base(id) { }

        public Guid? TenantId { get; set; }
        public string UserName { get; set; } = default!;
        public string? Name { get; set; }
        public string? Surname { get; set; }
        public string? Email { get; set; }
        public string? PhoneNumber { get; set; }
        public bool IsActive { get; set; }
        public string PasswordHash { get; set; } = default!;
        public string[] RoleNames { get; set; } = [];
    }

    public abstract class IdentityUserCreateOrUpdateDtoBase
    {
        public string UserName { get; set; } = default!;
        public string? Name { get; set; }
        public string? Surname { get; set; }
        public string? Email { get; set; }
        public string? PhoneNumber { get; set; }
        public bool IsActive { get; set; }
        public string[]? RoleNames { get; set; }
        public string? Password { get; set; }
    }

    public class IdentityUserCreateDto : IdentityUserCreateOrUpdateDtoBase;

    public class IdentityUserUpdateDto : IdentityUserCreateOrUpdateDtoBase;

    public class IdentityUserDto : EntityDto<Guid>
    {
        public string UserName { get; set; } = default!;
        public string? Name { get; set; }
        public string? Email { get; set; }
        public string? PhoneNumber { get; set; }
        public bool IsActive { get; set; }
        public string[] RoleNames { get; set; } = [];
    }

    public interface IIdentityUserAppService : IApplicationService
    {
        Task<IdentityUserDto> CreateAsync(IdentityUserCreateDto input);
        Task<IdentityUserDto> UpdateAsync(Guid id, IdentityUserUpdateDto input);
        Task<IdentityUserDto?> FindByUsernameAsync(string userName);
    }

    public class IdentityUserAppService(IRepository<IdentityUser, Guid> userRepository, IDistributedEventBus eventBus, IGuidGenerator guidGenerator)
        : IIdentityUserAppService, ITransientDependency
    {
        private readonly PasswordHasher<IdentityUser> passwordHasher = new();

        public async Task<IdentityUserDto> CreateAsync(IdentityUserCreateDto input)
        {
            // Checked in code with a UserFriendlyException. In ABP a missing password instead
            // fails the [Required] validation on IdentityUserCreateDto.
            if (string.IsNullOrWhiteSpace(input.Password))
                throw new UserFriendlyException("The Password field is required.");
            var user = new IdentityUser(guidGenerator.Create());
            await SetPropertiesAsync(user, input);
            await userRepository.InsertAsync(user, autoSave: true);
            await eventBus.PublishAsync(new EntityCreatedEto<UserEto>(ToEto(user)), onUnitOfWorkComplete: false);
            return ToDto(user);
        }

        public async Task<IdentityUserDto> UpdateAsync(Guid id, IdentityUserUpdateDto input)
        {
            var user = await userRepository.GetAsync(id);
            await SetPropertiesAsync(user, input);
            await userRepository.UpdateAsync(user, autoSave: true);
            await eventBus.PublishAsync(new EntityUpdatedEto<UserEto>(ToEto(user)), onUnitOfWorkComplete: false);
            return ToDto(user);
        }

        public async Task<IdentityUserDto?> FindByUsernameAsync(string userName)
            => await userRepository.FindAsync(u => u.UserName == userName) is { } user ? ToDto(user) : null;

        private async Task SetPropertiesAsync(IdentityUser user, IdentityUserCreateOrUpdateDtoBase input)
        {
            if (string.IsNullOrWhiteSpace(input.UserName))
                throw new UserFriendlyException("The UserName field is required.");
            if (await userRepository.AnyAsync(u => u.UserName == input.UserName && u.Id != user.Id))
                throw new UserFriendlyException($"Username '{input.UserName}' is already taken.");
            user.UserName = input.UserName;
            user.Name = input.Name;
            user.Surname = input.Surname;
            user.Email = input.Email;
            user.PhoneNumber = input.PhoneNumber;
            user.IsActive = input.IsActive;
            user.RoleNames = input.RoleNames ?? [];
            // Any non-blank password is hashed as given, with no password rules. ABP goes through
            // ASP.NET Core Identity's password validators, which can reject weak passwords.
            if (!string.IsNullOrWhiteSpace(input.Password))
                user.PasswordHash = passwordHasher.HashPassword(user, input.Password);
        }

        private static UserEto ToEto(IdentityUser user) => new()
        {
            Id = user.Id, TenantId = user.TenantId, UserName = user.UserName, Name = user.Name, Surname = user.Surname,
            IsActive = user.IsActive, Email = user.Email, PhoneNumber = user.PhoneNumber
        };

        private static IdentityUserDto ToDto(IdentityUser user) => new()
        {
            Id = user.Id, UserName = user.UserName, Name = user.Name, Email = user.Email,
            PhoneNumber = user.PhoneNumber, IsActive = user.IsActive, RoleNames = user.RoleNames
        };
    }
}

namespace Volo.Abp.Identity.EntityFrameworkCore
{
    public static class IdentityModelBuilderExtensions
    {
        public static void ConfigureIdentity(this ModelBuilder builder)
            => builder.Entity<IdentityUser>(user =>
            {
                user.ToTable("AbpUsers");
                user.HasIndex(u => u.UserName).IsUnique();
            });
    }
}
