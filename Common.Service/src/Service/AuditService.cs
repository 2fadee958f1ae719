/*
 * Adds add-or-update and enable/disable operations on top of BaseService for entities that carry
 * IsEnable, UpdateAt and UpdateBy columns. AddOrUpdate routes to the base Add or Update paths, so
 * validation and mapping happen there. The single-key and DTO-predicate Enable and Disable
 * overloads go through SetEnable or SetEnableAsync. Those issue one set-based update through the
 * repository without loading entities, stamping the time and user from Audit.
 */
using Common.EntityFramework.Services.Interfaces;
using Common.Mapping;
using Common.Service.Contexts;
using Common.Service.Dtos;
using Common.Service.Entities;
using Common.Service.Services.Interfaces;
using Common.Service.Utility;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace Common.Service.Service
{
    public partial class AuditService<Context, Entity, Dto> : BaseService<Context, Entity, Dto>, IAuditService<Context, Entity, Dto>
        where Context : AuditContext
        where Entity : AuditEntity
        where Dto : AuditDto
    {
        public AuditService(IRepository<Context, Entity> repository, IValidator<Dto> validator)
            : base(repository, validator)
        {
        }

        /// <summary>
        /// A null, empty or whitespace key means a new record. Otherwise the key is written into
        /// the caller's dto.Id before updating, so the DTO passed in is changed.
        /// </summary>
        public virtual int AddOrUpdate(string keyValue, Dto dto)
        {
            if (string.IsNullOrWhiteSpace(keyValue))
            {
                return Add(dto);
            }
            else
            {
                dto.Id = keyValue;
                return Update(dto);
            }
        }
        public virtual Task<int> AddOrUpdateAsync(string keyValue, Dto dto)
        {
            if (string.IsNullOrWhiteSpace(keyValue))
            {
                return AddAsync(dto);
            }
            else
            {
                dto.Id = keyValue;
                return UpdateAsync(dto);
            }
        }

        /// <summary>
        /// Matches on Id only, so an unknown key matches no row, and the returned count is whatever
        /// the repository reports for the update.
        /// </summary>
        public virtual int Enable(string keyValue) => SetEnable(e => e.Id == keyValue, true);
        public virtual Task<int> EnableAsync(string keyValue) => SetEnableAsync(e => e.Id == keyValue, true);

        public virtual int Enable(List<string> keyValues) => SetEnable(keyValues, true);
        public virtual Task<int> EnableAsync(List<string> keyValues) => SetEnableAsync(keyValues, true);

        /// <summary>
        /// MapPredicate translates the DTO predicate into an entity predicate so it can run inside
        /// the database update.
        /// </summary>
        public virtual int Enable(Expression<Func<Dto, bool>> whereExpressionDto) => SetEnable(MapPredicate(whereExpressionDto), true);
        public virtual Task<int> EnableAsync(Expression<Func<Dto, bool>> whereExpressionDto) => SetEnableAsync(MapPredicate(whereExpressionDto), true);

        public virtual int Disable(string keyValue) => SetEnable(e => e.Id == keyValue, false);
        public virtual Task<int> DisableAsync(string keyValue) => SetEnableAsync(e => e.Id == keyValue, false);

        public virtual int Disable(List<string> keyValues) => SetEnable(keyValues, false);
        public virtual Task<int> DisableAsync(List<string> keyValues) => SetEnableAsync(keyValues, false);

        public virtual int Disable(Expression<Func<Dto, bool>> whereExpressionDto) => SetEnable(MapPredicate(whereExpressionDto), false);
        public virtual Task<int> DisableAsync(Expression<Func<Dto, bool>> whereExpressionDto) => SetEnableAsync(MapPredicate(whereExpressionDto), false);

        /// <summary>
        /// The timestamp is read once, so every row in one call gets the same value. UpdateAt is
        /// kept strictly increasing: a row whose stored UpdateAt is at or after now gets one
        /// millisecond added instead. For example, stored 10:00:00.500 with now at 10:00:00.400
        /// becomes 10:00:00.501, while stored 09:59:00 becomes 10:00:00.400.
        /// </summary>
        private int SetEnable(Expression<Func<Entity, bool>> predicate, bool isEnable)
        {
            var now = Audit.Now;

            return Repository.ExecuteUpdate(predicate, setters => setters
                .SetProperty(entity => entity.IsEnable, isEnable)
                .SetProperty(entity => entity.UpdateAt, entity => entity.UpdateAt >= now ? entity.UpdateAt.AddSeconds(0.001d) : now)
                .SetProperty(entity => entity.UpdateBy, Audit.UserId));
        }
        /// <summary>
        /// Same column updates as SetEnable, returned as the task from the repository's async
        /// execute-update.
        /// </summary>
        private Task<int> SetEnableAsync(Expression<Func<Entity, bool>> predicate, bool isEnable)
        {
            var now = Audit.Now;

            return Repository.ExecuteUpdateAsync(predicate, setters => setters
                .SetProperty(entity => entity.IsEnable, isEnable)
                .SetProperty(entity => entity.UpdateAt, entity => entity.UpdateAt >= now ? entity.UpdateAt.AddSeconds(0.001d) : now)
                .SetProperty(entity => entity.UpdateBy, Audit.UserId));
        }

        /// <summary>
        /// Relies on Mapper rewriting a DTO expression tree into an equivalent entity expression
        /// tree.
        /// </summary>
        private static Expression<Func<Entity, bool>> MapPredicate(Expression<Func<Dto, bool>> whereExpressionDto) =>
            Mapper.Map<Expression<Func<Entity, bool>>>(whereExpressionDto);
    }
}
