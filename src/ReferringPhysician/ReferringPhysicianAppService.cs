/*
 * Manages referring physician records through ABP's generic CRUD service and keeps a matching
 * identity user account for each one. Create maps and inserts the entity and appends a random
 * suffix to its code if a local user already has that user name. It then fills the search cluster
 * from the names and any non-blank contact values, creates an identity user whose user name is the
 * code, and stores that user's id on the entity. Update runs the base update, reloads the entity,
 * rebuilds its search cluster and updates the identity user found by code. The search cluster
 * feeds autocomplete, and merge deactivates duplicates and publishes a distributed event.
 */
using Melteria.UserManagement.UserStorage;
using Melteria.UserManagement.ReferringPhysician;
using Melteria.Masterdata;
using Melteria.Masterdata.PagedResultToSelectTwo;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melteria;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Uow;
using Volo.Abp.Identity;
using Volo.Abp.EventBus.Distributed;
using Melteria.UserManagement.EventBus.ETOs;
using Volo.Abp.Users;
using Melteria.UserManagement;

namespace Melteria.UserManagement.ReferringPhysician
{
    /// <summary>
    /// The same DTO type serves as both the create input and the update input.
    /// </summary>
    public class ReferringPhysicianAppService : CrudAppService<ReferringPhysicianEntity,
        ReferringPhysicianDto,
        Guid,
        GetReferringPhysicianListDto,
        CreateUpdateReferringPhysicianDto,
        CreateUpdateReferringPhysicianDto>,
        IReferringPhysicianAppService
    {
        /// <summary>
        /// Read only in CreateAsync, to see whether the physician code already exists as a local
        /// user name.
        /// </summary>
        readonly IReadOnlyRepository<LocalUserEntity, Guid> LocalUserRepository;
        readonly IHashFunction HashFunction;
        /// <summary>
        /// Used only by MergeReferringPhysicianAsync.
        /// </summary>
        private readonly IDistributedEventBus _distributedEventBus;

        public ReferringPhysicianAppService(IDistributedEventBus distributedEventBus, IRepository<ReferringPhysicianEntity, Guid> repository, IRepository<LocalUserEntity, Guid> userStorageRepository, IHashFunction hashFunction)
           : base(repository)
        {
            LocalUserRepository = userStorageRepository;
            HashFunction = hashFunction;
            _distributedEventBus = distributedEventBus;
        }
        /// <summary>
        /// Eager-loads contact info and search cluster, then ANDs the optional filters. Name is a
        /// case-insensitive substring test, so "ali" matches "Ali Hassan". Codes applies only when
        /// the list has items and its first item is non-null, and compares the trimmed entity code
        /// exactly.
        /// </summary>
        protected override async Task<IQueryable<ReferringPhysicianEntity>> CreateFilteredQueryAsync(GetReferringPhysicianListDto input)
        {

            var query = (await Repository.WithDetailsAsync(x => x.ReferringPhysicianContactInfo, x => x.ReferringPhysicianSearchCluster))
                 .WhereIf(!string.IsNullOrWhiteSpace(input.Name), x => x.ReferringPhysicianName.ToLower().Contains(input.Name.ToLower()))
                .WhereIf(input.Codes != null && input.Codes.Any() && input.Codes.FirstOrDefault() != null,
                    x => input.Codes.Contains(x.Code.Trim()))
                .WhereIf(input.Ids != null && input.Ids.Any(), x => input.Ids.Contains(x.Id));

            return query;
        }
		/// <summary>
		/// Uses FirstOrDefault, so an unknown id yields null here instead of the exception
		/// Repository.GetAsync raises.
		/// </summary>
		protected override async Task<ReferringPhysicianEntity> GetEntityByIdAsync(Guid id)
		{
			var repo = await Repository.WithDetailsAsync(x => x.ReferringPhysicianSearchCluster, x => x.ReferringPhysicianContactInfo);
			return repo.Where(x => x.Id == id).FirstOrDefault();
			
		}
		public override async Task<ReferringPhysicianDto> CreateAsync(CreateUpdateReferringPhysicianDto input)
        {
			var referringPhysician = ObjectMapper.Map<CreateUpdateReferringPhysicianDto, ReferringPhysicianEntity>(input);

			// Runs before the insert so the stored row carries the current tenant.
			TryToSetTenantId(referringPhysician);

			// The second argument asks for an immediate save rather than waiting for the unit of
			// work to end.
			await Repository.InsertAsync(referringPhysician, true);

            // A clash gives a new code such as "DR1_457"; Random.Next(99, 999) yields a suffix
            // from 99 to 998.
            var localUserExists = await LocalUserRepository.AnyAsync(x => x.UserName == referringPhysician.Code);

            if(localUserExists)
            {
                var random = new Random();
                referringPhysician.Code = $"{referringPhysician.Code}_{random.Next(99, 999)}";
                await Repository.UpdateAsync(referringPhysician);
            }

			// Both names are added every time, but each contact value only when it is non-blank.
			// ReferringPhysicianContactInfoDto must not be null, or the FirstOrDefault calls
			// throw.
			referringPhysician.AddSearchClusterEntry(GuidGenerator.Create(), input.ReferringPhysicianName);
			referringPhysician.AddSearchClusterEntry(GuidGenerator.Create(), input.SecondaryLanguageName);

			if (!string.IsNullOrWhiteSpace(input.ReferringPhysicianContactInfoDto.FirstOrDefault(x => x.ContactInfoId == ContactInfo.Mobile)?.Value))
			{
				referringPhysician.AddSearchClusterEntry(GuidGenerator.Create(), input.ReferringPhysicianContactInfoDto.FirstOrDefault(x => x.ContactInfoId == ContactInfo.Mobile)?.Value);
			}

			if (!string.IsNullOrWhiteSpace(input.ReferringPhysicianContactInfoDto.FirstOrDefault(x => x.ContactInfoId == ContactInfo.Telephone)?.Value))
			{
				referringPhysician.AddSearchClusterEntry(GuidGenerator.Create(), input.ReferringPhysicianContactInfoDto.FirstOrDefault(x => x.ContactInfoId == ContactInfo.Telephone)?.Value);
			}

			if (!string.IsNullOrWhiteSpace(input.ReferringPhysicianContactInfoDto.FirstOrDefault(x => x.ContactInfoId == ContactInfo.Fax)?.Value))
			{
				referringPhysician.AddSearchClusterEntry(GuidGenerator.Create(), input.ReferringPhysicianContactInfoDto.FirstOrDefault(x => x.ContactInfoId == ContactInfo.Fax)?.Value);
			}

			if (!string.IsNullOrWhiteSpace(input.ReferringPhysicianContactInfoDto.FirstOrDefault(x => x.ContactInfoId == ContactInfo.Email)?.Value))
			{
				referringPhysician.AddSearchClusterEntry(GuidGenerator.Create(), input.ReferringPhysicianContactInfoDto.FirstOrDefault(x => x.ContactInfoId == ContactInfo.Email)?.Value);
			}
            

			// Runs after the code suffix step because the code becomes the identity user name.
			var user = await EmitEntityCreatedEventAsync(referringPhysician);

			// Stores the new user's id so GetPhysicianIdByLinkedUserIdAsync can map a login back
			// to its physician.
			referringPhysician.SetLinkedUser(user.Id);

			return ObjectMapper.Map<ReferringPhysicianEntity,ReferringPhysicianDto>(referringPhysician);
		}
		public override async Task<ReferringPhysicianDto> UpdateAsync(Guid id, CreateUpdateReferringPhysicianDto input)
		{
			// The DTO returned is the one from the base update, so it does not reflect the search
			// cluster rebuilt below.
			var infoDto = await base.UpdateAsync(id, input);
			var entity = await Repository.GetAsync(id);
			// Clears first so that values from old names or contacts do not stay searchable after
			// they change.
			entity.CleanSearchCluster();
			entity.AddSearchClusterEntry(GuidGenerator.Create(), input.ReferringPhysicianName);
			entity.AddSearchClusterEntry(GuidGenerator.Create(), input.SecondaryLanguageName);

			if (!string.IsNullOrWhiteSpace(input.ReferringPhysicianContactInfoDto.FirstOrDefault(x => x.ContactInfoId == ContactInfo.Mobile)?.Value))
			{
				entity.AddSearchClusterEntry(GuidGenerator.Create(), input.ReferringPhysicianContactInfoDto.FirstOrDefault(x => x.ContactInfoId == ContactInfo.Mobile)?.Value);
			}

			if (!string.IsNullOrWhiteSpace(input.ReferringPhysicianContactInfoDto.FirstOrDefault(x => x.ContactInfoId == ContactInfo.Telephone)?.Value))
			{
				entity.AddSearchClusterEntry(GuidGenerator.Create(), input.ReferringPhysicianContactInfoDto.FirstOrDefault(x => x.ContactInfoId == ContactInfo.Telephone)?.Value);
			}

			if (!string.IsNullOrWhiteSpace(input.ReferringPhysicianContactInfoDto.FirstOrDefault(x => x.ContactInfoId == ContactInfo.Fax)?.Value))
			{
				entity.AddSearchClusterEntry(GuidGenerator.Create(), input.ReferringPhysicianContactInfoDto.FirstOrDefault(x => x.ContactInfoId == ContactInfo.Fax)?.Value);
			}

			if (!string.IsNullOrWhiteSpace(input.ReferringPhysicianContactInfoDto.FirstOrDefault(x => x.ContactInfoId == ContactInfo.Email)?.Value))
			{
				entity.AddSearchClusterEntry(GuidGenerator.Create(), input.ReferringPhysicianContactInfoDto.FirstOrDefault(x => x.ContactInfoId == ContactInfo.Email)?.Value);
			}

			// The identity user is looked up by the entity's current code.
			var user = await EmitEntityChangedEventAsync(entity);

			entity.SetLinkedUser(user.Id);

			return infoDto;
		}


		public override async Task<ReferringPhysicianDto> GetAsync(Guid id)
		{
			var repo = await Repository.WithDetailsAsync(x => x.ReferringPhysicianContactInfo, x => x.ReferringPhysicianSearchCluster);
			// Uses First, so an unknown id throws InvalidOperationException rather than returning
			// null.
			var referringPhysician = repo.First(x => x.Id == id);

			return MapToGetOutputDto(referringPhysician);
		}


		/// <summary>
		/// Returns only active physicians. A physician matches when the trimmed secondary-language
		/// name or any search cluster value contains the input, ignoring case. A row shows as "Name
		/// - Code - Speciality", for example "Ali Hassan - DR1 - Cardiology".
		/// </summary>
		public async Task<List<AutoCompleteResultDto>> SearchAutoComplete(string input)
		{
			var repo = await Repository.WithDetailsAsync(x => x.ReferringPhysicianSearchCluster);
			var results = repo
				.Where(x => x.IsActive &&
					((!string.IsNullOrWhiteSpace(x.SecondaryLanguageName) && x.SecondaryLanguageName.Trim().ToLower().Contains(input.Trim().ToLower()))
					|| x.ReferringPhysicianSearchCluster.Any(m => m.Value.ToLower().Contains(input.ToLower()))))
				.Select(x => new AutoCompleteResultDto()
				{
					DisplayValue = string.Format("{0} - {1} - {2}", x.ReferringPhysicianName, x.Code, x.Speciality),
					Id = x.Id
				}).ToList();

			return results;
		}


		/// <summary>
		/// Repository.GetAsync throws if the id is unknown. No explicit update call is made after
		/// the state change.
		/// </summary>
		public async Task ActivateAsync(Guid id)
        {
            var entity = await Repository.GetAsync(id);
            entity.Activate();
        }

        /// <summary>
        /// Same loading as ActivateAsync; only the state method called differs.
        /// </summary>
        public async Task DeactivateAsync(Guid id)
        {
            var entity = await Repository.GetAsync(id);
            entity.DeActivate();
        }



        private async Task<IdentityUserDto> EmitEntityCreatedEventAsync(ReferringPhysicianEntity referringPhysicianEntity)
        {
            // Resolved lazily, so the identity service is only built when a physician is created
            // or updated.
            var userAppService = LazyServiceProvider.LazyGetRequiredService<IIdentityUserAppService>();

            var user = await userAppService.CreateAsync(new IdentityUserCreateDto
            {
                Email = referringPhysicianEntity.ReferringPhysicianContactInfo
                .Where(x => x.ContactInfoId == ContactInfo.Email)
                .FirstOrDefault()?.Value ?? $"{referringPhysicianEntity.Code}@local.local",
                Name = referringPhysicianEntity.ReferringPhysicianName ?? "",
                UserName = referringPhysicianEntity.Code,
                Password = referringPhysicianEntity.Password,
                PhoneNumber = referringPhysicianEntity.ReferringPhysicianContactInfo.Where(x => x.ContactInfoId == ContactInfo.Mobile).FirstOrDefault()?.Value ?? string.Empty,
                RoleNames = new string[] { "ReferringPhysician" },
                Surname = string.Empty,
                IsActive = referringPhysicianEntity.IsActive
            });

            return user;
        }

       

        /// <summary>
        /// Finds the account by the entity code and overwrites its fields with the same mappings as
        /// creation. The password comes from PortalLoginPassword when set, otherwise from Password.
        /// </summary>
        private async Task<IdentityUserDto> EmitEntityChangedEventAsync(ReferringPhysicianEntity referringPhysicianEntity)
        {
            var userAppService = LazyServiceProvider.LazyGetRequiredService<IIdentityUserAppService>();

            var user = await userAppService.FindByUsernameAsync(referringPhysicianEntity.Code);

            return await userAppService.UpdateAsync(user.Id, new IdentityUserUpdateDto
            {
                Email = referringPhysicianEntity.ReferringPhysicianContactInfo.Where(x => x.ContactInfoId == ContactInfo.Email).FirstOrDefault()?.Value ?? $"{referringPhysicianEntity.Code}@local.local",
                Name = referringPhysicianEntity.ReferringPhysicianName ?? "",
                UserName = referringPhysicianEntity.Code,
                Password = referringPhysicianEntity.PortalLoginPassword ?? referringPhysicianEntity.Password,
                PhoneNumber = referringPhysicianEntity.ReferringPhysicianContactInfo.Where(x => x.ContactInfoId == ContactInfo.Mobile).FirstOrDefault()?.Value ?? string.Empty,
                RoleNames = new string[] { "ReferringPhysician" },
                Surname = string.Empty,
                IsActive = referringPhysicianEntity.IsActive
            });
        }
        /// <summary>
        /// Returns an empty string both when the physician is missing and when it has no notes.
        /// </summary>
        public async Task<string> GetPhysicianNotesAsync(Guid id)
        {
			var repo = await Repository.GetQueryableAsync();
			var referringPhysician = repo.FirstOrDefault(x => x.Id == id);
            return referringPhysician?.Notes ?? string.Empty;

        }


        /// <summary>
        /// Compares ids as strings against Guid.ToString(). A null or empty list applies no filter
        /// and returns every physician as "Name - Code".
        /// </summary>
        public async Task<List<SelectTwoDto<Guid>>> GetReferringPhysicianSelectListAsync(List<string> ids)
        {
			var repo = await Repository.GetQueryableAsync();
			var physicians = repo
				.WhereIf(ids != null && ids.Any(), x => ids.Contains(x.Id.ToString()))
				.Select(c => new SelectTwoDto<Guid>(c.Id)
				{
					Text = string.Format("{0} - {1}", c.ReferringPhysicianName, c.Code)
				}).ToList();

            return physicians;
        }
        /// <summary>
        /// Deactivates the listed physicians in favour of the one kept. The kept id is excluded
        /// even if listed, so with ids [A, B] and B kept, only A is deactivated. Returns false when
        /// the list is null or empty or when no listed row other than the kept one exists.
        /// </summary>
        public async Task<bool> MergeReferringPhysicianAsync(List<Guid> deActivatedIds, Guid activatedId)
        {
            var entities = await Repository.GetQueryableAsync();
            // Null if the kept id is not found; the event then carries a null name.
            string? physicianName = entities.FirstOrDefault(x => x.Id == activatedId)?.ReferringPhysicianName;

            if (deActivatedIds != null && deActivatedIds.Any())
            {
                var entitiesToUpdate = entities.Where(x => deActivatedIds.Contains(x.Id) && x.Id != activatedId).ToList();
                if (entitiesToUpdate.Any())
                {
                    foreach (var entity in entitiesToUpdate)
                    {
                        entity.IsActive = false;
                    }
                    await Repository.UpdateManyAsync(entitiesToUpdate);

                    // onUnitOfWorkComplete defers publishing until the current unit of work
                    // completes. DeActivatedIds is sent as given, including the kept id if the
                    // caller listed it.
                    await _distributedEventBus.PublishAsync(
                    new MergedReferringPhysicianEto()
                    {
                        TenantId = CurrentTenant.Id,
                        ActivatedId = activatedId,
						DeActivatedIds = deActivatedIds,
                        PhysicianName = physicianName,
                    }, onUnitOfWorkComplete: true);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Null when no physician is linked to that user id.
        /// </summary>
        public async Task<Guid?> GetPhysicianIdByLinkedUserIdAsync(Guid linkedUserId)
        {
            var physician = await Repository.FirstOrDefaultAsync(x => x.LinkedUserId == linkedUserId);
            return physician?.Id;
        }

    }
}
