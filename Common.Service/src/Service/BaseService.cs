/*
 * Generic CRUD service that sits between DTO-facing callers and an entity repository. Reads go
 * through Set, which projects no-tracking entity queries straight into DTOs, so filters and
 * lookups are written against DTO members. Writes validate each DTO with FluentValidation using a
 * named rule set, map it to an entity with Mapper, and hand it to the repository, whose result is
 * passed back. Predicate-based update and delete overloads first load the matching DTOs and then
 * reuse the list overloads. ExecuteDelete instead translates the predicate and deletes in the
 * database without loading rows.
 */
using Common.EntityFramework.Extensions;
using Common.EntityFramework.Services.Interfaces;
using Common.Mapping;
using Common.NETCore;
using Common.Service.Contexts;
using Common.Service.Dtos;
using Common.Service.Entities;
using Common.Service.Pager;
using Common.Service.Pager.Models;
using Common.Service.Services.Interfaces;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace Common.Service.Service
{
    public class BaseService<Context, Entity, Dto> : IBaseService<Context, Entity, Dto>
        where Context : BaseContext
        where Entity : BaseEntity
        where Dto : BaseDto
    {
        public BaseService(IRepository<Context, Entity> repository, IValidator<Dto> validator)
        {
            Repository = repository;
            Validator = validator;
        }
        public IRepository<Context, Entity> Repository { get; }
        public IValidator<Dto> Validator { get; }

        /// <summary>
        /// AsNoTracking keeps reads out of the change tracker, so DTOs returned here are detached
        /// and writes happen only through explicit repository calls. ProjectTo builds the DTO shape
        /// inside the query.
        /// </summary>
        public virtual IQueryable<Dto> Set() => Repository.Set().AsNoTracking().ProjectTo<Dto>();
        /// <summary>
        /// Lets the service read any other entity set on the same DbContext, projected to a chosen
        /// DTO type, without needing its own repository.
        /// </summary>
        public virtual IQueryable<TDto> Set<TDto, TEntity>()
            where TDto : BaseDto
            where TEntity : BaseEntity
            => Repository.DbContext.Set<TEntity>().AsNoTracking().ProjectTo<TDto>();

        public virtual IPage<Dto> ToPage(Page page) => Set().ToPage(page);
        public virtual Task<IPage<Dto>> ToPageAsync(Page page) => Set().ToPageAsync(page);
        public virtual List<Dto> GetPage(Page page) => Set().GetPage(page).ToList();
        public virtual Task<List<Dto>> GetPageAsync(Page page) => Set().GetPage(page).ToListAsync();
        public virtual List<Dto> ToList(Expression<Func<Dto, bool>> whereExpressionDto) => Set().Where(whereExpressionDto).ToList();
        public virtual Task<List<Dto>> ToListAsync(Expression<Func<Dto, bool>> whereExpressionDto) => Set().Where(whereExpressionDto).ToListAsync();
        public virtual Dto? FirstOrDefault(Expression<Func<Dto, bool>> whereExpressionDto) => Set().FirstOrDefault(whereExpressionDto);
        public virtual Task<Dto?> FirstOrDefaultAsync(Expression<Func<Dto, bool>> whereExpressionDto) => Set().FirstOrDefaultAsync(whereExpressionDto);
        /// <summary>
        /// Key lookup is a DTO predicate on Id and returns null when nothing matches.
        /// </summary>
        public virtual Dto? FirstOrDefault(string keyValue) => FirstOrDefault(e => e.Id == keyValue);
        public virtual Task<Dto?> FirstOrDefaultAsync(string keyValue) => FirstOrDefaultAsync(e => e.Id == keyValue);
        public virtual bool Any(Expression<Func<Dto, bool>> whereExpressionDto) => Set().Any(whereExpressionDto);
        public virtual Task<bool> AnyAsync(Expression<Func<Dto, bool>> whereExpressionDto) => Set().AnyAsync(whereExpressionDto);

        /// <summary>
        /// Validation runs before mapping, so a failed rule throws from the validator and nothing
        /// reaches the repository.
        /// </summary>
        public virtual int Add(Dto dto)
        {
            ValidateDto(dto, "Add");
            var e = Mapper.Map<Entity>(dto);

            return Repository.Add(e);
        }
        public virtual async Task<int> AddAsync(Dto dto)
        {
            await ValidateDtoAsync(dto, "Add").ConfigureAwait(false);
            var e = Mapper.Map<Entity>(dto);

            return await Repository.AddAsync(e).ConfigureAwait(false);
        }
        /// <summary>
        /// An empty list returns 0 at once, skipping validation, mapping and the repository call.
        /// </summary>
        public virtual int Add(List<Dto> dtos)
        {
            if (dtos.Count == 0)
            {
                return 0;
            }

            // Every DTO is validated in order before any is mapped. The first invalid one throws,
            // so the batch is either passed on whole or not at all.
            ValidateDtos(dtos, "Add");
            var e = Mapper.Map<List<Entity>>(dtos);

            return Repository.Add(e);
        }
        public virtual async Task<int> AddAsync(List<Dto> dtos)
        {
            if (dtos.Count == 0)
            {
                return 0;
            }

            await ValidateDtosAsync(dtos, "Add").ConfigureAwait(false);
            var e = Mapper.Map<List<Entity>>(dtos);

            return await Repository.AddAsync(e).ConfigureAwait(false);
        }

        /// <summary>
        /// Uses the Update rule set plus all rules outside any rule set. The repository receives a
        /// freshly mapped entity, not a tracked one.
        /// </summary>
        public virtual int Update(Dto dto)
        {
            ValidateDto(dto, "Update");
            var e = Mapper.Map<Entity>(dto);

            return Repository.Update(e);
        }
        public virtual async Task<int> UpdateAsync(Dto dto)
        {
            await ValidateDtoAsync(dto, "Update").ConfigureAwait(false);
            var e = Mapper.Map<Entity>(dto);

            return await Repository.UpdateAsync(e).ConfigureAwait(false);
        }
        public virtual int Update(List<Dto> dtos)
        {
            if (dtos.Count == 0)
            {
                return 0;
            }

            ValidateDtos(dtos, "Update");
            var e = Mapper.Map<List<Entity>>(dtos);

            return Repository.Update(e);
        }
        public virtual async Task<int> UpdateAsync(List<Dto> dtos)
        {
            if (dtos.Count == 0)
            {
                return 0;
            }

            await ValidateDtosAsync(dtos, "Update").ConfigureAwait(false);
            var e = Mapper.Map<List<Entity>>(dtos);

            return await Repository.UpdateAsync(e).ConfigureAwait(false);
        }

        /// <summary>
        /// The params selectors are mapped from DTO members to entity members and passed with the
        /// entity to Repository.Update. When none are given, an empty array is passed.
        /// </summary>
        public virtual int Update(Dto dto, params Expression<Func<Dto, object>>[] whereExpressionDtos)
        {
            ValidateDto(dto, "Update");
            var e = Mapper.Map<Entity>(dto);
            var expressions = MapExpressions(whereExpressionDtos);

            return Repository.Update(e, expressions);
        }
        public virtual async Task<int> UpdateAsync(Dto dto, params Expression<Func<Dto, object>>[] whereExpressionDtos)
        {
            await ValidateDtoAsync(dto, "Update").ConfigureAwait(false);
            var e = Mapper.Map<Entity>(dto);
            var expressions = MapExpressions(whereExpressionDtos);

            return await Repository.UpdateAsync(e, expressions).ConfigureAwait(false);
        }
        public virtual int Update(List<Dto> dtos, params Expression<Func<Dto, object>>[] whereExpressionDtos)
        {
            if (dtos.Count == 0)
            {
                return 0;
            }

            ValidateDtos(dtos, "Update");
            var e = Mapper.Map<List<Entity>>(dtos);
            var expressions = MapExpressions(whereExpressionDtos);

            return Repository.Update(e, expressions);
        }
        public virtual async Task<int> UpdateAsync(List<Dto> dtos, params Expression<Func<Dto, object>>[] whereExpressionDtos)
        {
            if (dtos.Count == 0)
            {
                return 0;
            }

            await ValidateDtosAsync(dtos, "Update").ConfigureAwait(false);
            var e = Mapper.Map<List<Entity>>(dtos);
            var expressions = MapExpressions(whereExpressionDtos);

            return await Repository.UpdateAsync(e, expressions).ConfigureAwait(false);
        }
        /// <summary>
        /// Loads the matching rows as DTOs first, then re-validates and updates them through the
        /// list overload. No match yields an empty list and a result of 0. This costs a read plus
        /// per-row validation, unlike a set-based update.
        /// </summary>
        public virtual int Update(Expression<Func<Dto, bool>> whereExpressionDto, params Expression<Func<Dto, object>>[] whereExpressionDtos)
        {
            var dtos = ToList(whereExpressionDto);

            return Update(dtos, whereExpressionDtos);
        }
        public virtual async Task<int> UpdateAsync(Expression<Func<Dto, bool>> whereExpressionDto, params Expression<Func<Dto, object>>[] whereExpressionDtos)
        {
            var dtos = await ToListAsync(whereExpressionDto).ConfigureAwait(false);

            return await UpdateAsync(dtos, whereExpressionDtos).ConfigureAwait(false);
        }

        /// <summary>
        /// Each tuple pairs a DTO member selector with a value. Only the selector is mapped to the
        /// entity side, and the value is passed through unchanged.
        /// </summary>
        public virtual int Update(List<Dto> dtos, params (Expression<Func<Dto, object>> property, object value)[] propertyExpressionDtos)
        {
            if (dtos.Count == 0)
            {
                return 0;
            }

            ValidateDtos(dtos, "Update");
            var e = Mapper.Map<List<Entity>>(dtos);
            var expressions = MapExpressionValues(propertyExpressionDtos);

            return Repository.Update(e, expressions);
        }
        public virtual async Task<int> UpdateAsync(List<Dto> dtos, params (Expression<Func<Dto, object>> property, object value)[] propertyExpressionDtos)
        {
            if (dtos.Count == 0)
            {
                return 0;
            }

            await ValidateDtosAsync(dtos, "Update").ConfigureAwait(false);
            var e = Mapper.Map<List<Entity>>(dtos);
            var expressions = MapExpressionValues(propertyExpressionDtos);

            return await Repository.UpdateAsync(e, expressions).ConfigureAwait(false);
        }
        public virtual int Update(Expression<Func<Dto, bool>> whereExpressionDto, params (Expression<Func<Dto, object>> property, object value)[] propertyExpressionDtos)
        {
            var dtos = ToList(whereExpressionDto);

            return Update(dtos, propertyExpressionDtos);
        }
        public virtual async Task<int> UpdateAsync(Expression<Func<Dto, bool>> whereExpressionDto, params (Expression<Func<Dto, object>> property, object value)[] propertyExpressionDtos)
        {
            var dtos = await ToListAsync(whereExpressionDto).ConfigureAwait(false);

            return await UpdateAsync(dtos, propertyExpressionDtos).ConfigureAwait(false);
        }

        /// <summary>
        /// Same pipeline as the selector overload of Update, but the mapped selectors go to
        /// Repository.UpdateWithout.
        /// </summary>
        public virtual int UpdateWithout(Dto dto, params Expression<Func<Dto, object>>[] whereExpressionDtos)
        {
            ValidateDto(dto, "Update");
            var e = Mapper.Map<Entity>(dto);
            var expressions = MapExpressions(whereExpressionDtos);

            return Repository.UpdateWithout(e, expressions);
        }
        public virtual async Task<int> UpdateWithoutAsync(Dto dto, params Expression<Func<Dto, object>>[] whereExpressionDtos)
        {
            await ValidateDtoAsync(dto, "Update").ConfigureAwait(false);
            var e = Mapper.Map<Entity>(dto);
            var expressions = MapExpressions(whereExpressionDtos);

            return await Repository.UpdateWithoutAsync(e, expressions).ConfigureAwait(false);
        }

        /// <summary>
        /// Delete runs only its own rule set; rules outside any rule set are skipped for deletes,
        /// as set in ValidateDto.
        /// </summary>
        public virtual int Delete(Dto dto)
        {
            ValidateDto(dto, "Delete");
            var e = Mapper.Map<Entity>(dto);

            return Repository.Delete(e);
        }
        public virtual async Task<int> DeleteAsync(Dto dto)
        {
            await ValidateDtoAsync(dto, "Delete").ConfigureAwait(false);
            var e = Mapper.Map<Entity>(dto);

            return await Repository.DeleteAsync(e).ConfigureAwait(false);
        }
        public virtual int Delete(List<Dto> dtos)
        {
            if (dtos.Count == 0)
            {
                return 0;
            }

            ValidateDtos(dtos, "Delete");
            var e = Mapper.Map<List<Entity>>(dtos);

            return Repository.Delete(e);
        }
        public virtual async Task<int> DeleteAsync(List<Dto> dtos)
        {
            if (dtos.Count == 0)
            {
                return 0;
            }

            await ValidateDtosAsync(dtos, "Delete").ConfigureAwait(false);
            var e = Mapper.Map<List<Entity>>(dtos);

            return await Repository.DeleteAsync(e).ConfigureAwait(false);
        }
        /// <summary>
        /// The record is read by key through the projected query and checked with Guard.NotNull
        /// under the name dto. It is then deleted through the DTO overload, so the Delete rule set
        /// still applies.
        /// </summary>
        public virtual int Delete(string keyValue)
        {
            var e = FirstOrDefault(keyValue);
            Guard.NotNull(e, "dto");

            return Delete(e);
        }
        public virtual async Task<int> DeleteAsync(string keyValue)
        {
            var e = await FirstOrDefaultAsync(keyValue).ConfigureAwait(false);
            Guard.NotNull(e, "dto");

            return await DeleteAsync(e).ConfigureAwait(false);
        }
        /// <summary>
        /// Loads the matches and deletes them through the list overload, so an empty match returns
        /// 0 and each row is validated first.
        /// </summary>
        public virtual int Delete(Expression<Func<Dto, bool>> whereExpressionDto)
        {
            var dtos = ToList(whereExpressionDto);

            return Delete(dtos);
        }
        public virtual async Task<int> DeleteAsync(Expression<Func<Dto, bool>> whereExpressionDto)
        {
            var dtos = await ToListAsync(whereExpressionDto).ConfigureAwait(false);

            return await DeleteAsync(dtos).ConfigureAwait(false);
        }
        /// <summary>
        /// Unlike Delete with a predicate, no rows are loaded and no validation runs. The
        /// translated predicate is executed as a single delete in the database.
        /// </summary>
        public virtual int ExecuteDelete(Expression<Func<Dto, bool>> whereExpressionDto)
        {
            var predicate = Mapper.Map<Expression<Func<Entity, bool>>>(whereExpressionDto);

            return Repository.ExecuteDelete(predicate);
        }
        public virtual Task<int> ExecuteDeleteAsync(Expression<Func<Dto, bool>> whereExpressionDto)
        {
            var predicate = Mapper.Map<Expression<Func<Entity, bool>>>(whereExpressionDto);

            return Repository.ExecuteDeleteAsync(predicate);
        }

        /// <summary>
        /// IncludeRuleSets picks the named set. For Add and Update the rules outside any rule set
        /// run too, while Delete runs only its own set. ThrowOnFailures makes any failure raise an
        /// exception instead of returning a result, which is why callers ignore the return value.
        /// </summary>
        private void ValidateDto(Dto dto, string ruleSet)
        {
            Validator.Validate(dto, options =>
            {
                options.IncludeRuleSets(ruleSet);
                if (ruleSet != "Delete")
                {
                    options.IncludeRulesNotInRuleSet();
                }
                options.ThrowOnFailures();
            });
        }
        /// <summary>
        /// Async twin of ValidateDto. The returned task faults on a validation failure, and the
        /// cancellation token is handed to FluentValidation.
        /// </summary>
        private Task ValidateDtoAsync(Dto dto, string ruleSet, CancellationToken cancellationToken = default)
        {
            return Validator.ValidateAsync(dto, options =>
            {
                options.IncludeRuleSets(ruleSet);
                if (ruleSet != "Delete")
                {
                    options.IncludeRulesNotInRuleSet();
                }
                options.ThrowOnFailures();
            }, cancellationToken);
        }
        private void ValidateDtos(IEnumerable<Dto> dtos, string ruleSet)
        {
            foreach (var dto in dtos)
            {
                ValidateDto(dto, ruleSet);
            }
        }
        /// <summary>
        /// Validates sequentially, awaiting each DTO before the next, so validation stops at the
        /// first failure.
        /// </summary>
        protected async Task ValidateDtosAsync(IEnumerable<Dto> dtos, string ruleSet, CancellationToken cancellationToken = default)
        {
            foreach (var dto in dtos)
            {
                await ValidateDtoAsync(dto, ruleSet, cancellationToken).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Mapper rewrites each DTO selector into an entity selector. An empty input returns an
        /// empty array without calling Mapper.
        /// </summary>
        private static Expression<Func<Entity, object>>[] MapExpressions(Expression<Func<Dto, object>>[] expressions)
        {
            if (expressions.Length > 0)
            {
                return expressions.Select(expression => Mapper.Map<Expression<Func<Entity, object>>>(expression)).ToArray();
            }

            return [];
        }
        /// <summary>
        /// Maps the selector half of each tuple the same way MapExpressions does and keeps its
        /// value as given.
        /// </summary>
        private static (Expression<Func<Entity, object>> property, object value)[] MapExpressionValues((Expression<Func<Dto, object>> property, object value)[] expressions)
        {
            if (expressions.Length > 0)
            {
                return expressions.Select(expression => (Mapper.Map<Expression<Func<Entity, object>>>(expression.property), expression.value)).ToArray();
            }

            return [];
        }

        /// <summary>
        /// Drops null, empty and whitespace keys and removes duplicates by case-sensitive ordinal
        /// comparison, keeping first-seen order: ["a", " ", "a", "A"] becomes ["a", "A"].
        /// </summary>
        protected static string[] NormalizeKeys(IEnumerable<string> keyValues) => keyValues
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }
}
