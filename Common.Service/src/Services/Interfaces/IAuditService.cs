/*
 * Adds to the base CRUD contract an add-or-update by key, and enabling or disabling rows picked by
 * one key, a key list or a DTO predicate. Each member comes in a sync and an async form.
 */
using System.Linq.Expressions;
using Common.Service.Contexts;
using Common.Service.Dtos;
using Common.Service.Entities;

namespace Common.Service.Services.Interfaces
{
    /// <summary>
    /// CRUD with the audit jobs (add-or-update, enable, disable), as <see cref="Common.Service.Service.AuditService{Context, Entity, Dto}"/> offers them.
    /// </summary>
    public interface IAuditService<Context, Entity, Dto> : IBaseService<Context, Entity, Dto>
        where Context : AuditContext
        where Entity : AuditEntity
        where Dto : AuditDto
    {
        int AddOrUpdate(string keyValue, Dto dto);
        Task<int> AddOrUpdateAsync(string keyValue, Dto dto);
        int Enable(string keyValue);
        Task<int> EnableAsync(string keyValue);
        /// <summary>
        /// For key lists, AuditService has a private SetEnable that turns the list into the
        /// predicate keyValues.Contains(entity.Id), so an empty list matches no row.
        /// </summary>
        int Enable(List<string> keyValues);
        Task<int> EnableAsync(List<string> keyValues);
        /// <summary>
        /// Predicates here are written against the DTO, not the entity.
        /// </summary>
        int Enable(Expression<Func<Dto, bool>> whereExpressionDto);
        Task<int> EnableAsync(Expression<Func<Dto, bool>> whereExpressionDto);
        int Disable(string keyValue);
        Task<int> DisableAsync(string keyValue);
        int Disable(List<string> keyValues);
        Task<int> DisableAsync(List<string> keyValues);
        int Disable(Expression<Func<Dto, bool>> whereExpressionDto);
        Task<int> DisableAsync(Expression<Func<Dto, bool>> whereExpressionDto);
    }
}
