/*
 * Declares generic CRUD over one entity type, which callers query and write through its DTO: reads
 * return DTOs or pages, writes return an int, and each member has a sync and an async twin. The
 * constraints tie the context, entity and DTO to BaseContext, BaseEntity and BaseDto.
 */
using System.Linq.Expressions;
using Common.EntityFramework.Services.Interfaces;
using Common.Service.Contexts;
using Common.Service.Dtos;
using Common.Service.Entities;
using Common.Service.Pager;
using Common.Service.Pager.Models;
using FluentValidation;

namespace Common.Service.Services.Interfaces
{
    /// <summary>
    /// Generic CRUD over one entity type, as <see cref="Common.Service.Service.BaseService{Context, Entity, Dto}"/> offers it.
    /// </summary>
    public interface IBaseService<Context, Entity, Dto>
        where Context : BaseContext
        where Entity : BaseEntity
        where Dto : BaseDto
    {
        /// <summary>
        /// Exposes the underlying repository and the DTO validator for work that the members below
        /// do not cover.
        /// </summary>
        IRepository<Context, Entity> Repository { get; }
        IValidator<Dto> Validator { get; }
        IQueryable<Dto> Set();
        /// <summary>
        /// The generic form queries an entity and DTO pair other than the one the service is typed
        /// with.
        /// </summary>
        IQueryable<TDto> Set<TDto, TEntity>() where TDto : BaseDto where TEntity : BaseEntity;
        /// <summary>
        /// ToPage returns an IPage, which carries TotalCount and PageCount, while GetPage returns a
        /// bare list.
        /// </summary>
        IPage<Dto> ToPage(Page page);
        Task<IPage<Dto>> ToPageAsync(Page page);
        List<Dto> GetPage(Page page);
        Task<List<Dto>> GetPageAsync(Page page);
        List<Dto> ToList(Expression<Func<Dto, bool>> whereExpressionDto);
        Task<List<Dto>> ToListAsync(Expression<Func<Dto, bool>> whereExpressionDto);
        Dto? FirstOrDefault(Expression<Func<Dto, bool>> whereExpressionDto);
        Task<Dto?> FirstOrDefaultAsync(Expression<Func<Dto, bool>> whereExpressionDto);
        /// <summary>
        /// Looks a row up by its string key, the Id that every BaseDto and BaseEntity carries.
        /// </summary>
        Dto? FirstOrDefault(string keyValue);
        Task<Dto?> FirstOrDefaultAsync(string keyValue);
        bool Any(Expression<Func<Dto, bool>> whereExpressionDto);
        Task<bool> AnyAsync(Expression<Func<Dto, bool>> whereExpressionDto);
        /// <summary>
        /// Add and Update take one DTO or a list, so a batch goes through a single call.
        /// </summary>
        int Add(Dto dto);
        Task<int> AddAsync(Dto dto);
        int Add(List<Dto> dtos);
        Task<int> AddAsync(List<Dto> dtos);
        int Update(Dto dto);
        Task<int> UpdateAsync(Dto dto);
        int Update(List<Dto> dtos);
        Task<int> UpdateAsync(List<Dto> dtos);
        /// <summary>
        /// The params expressions here select DTO properties, boxed to object, rather than test
        /// rows.
        /// </summary>
        int Update(Dto dto, params Expression<Func<Dto, object>>[] whereExpressionDtos);
        Task<int> UpdateAsync(Dto dto, params Expression<Func<Dto, object>>[] whereExpressionDtos);
        int Update(List<Dto> dtos, params Expression<Func<Dto, object>>[] whereExpressionDtos);
        Task<int> UpdateAsync(List<Dto> dtos, params Expression<Func<Dto, object>>[] whereExpressionDtos);
        int Update(Expression<Func<Dto, bool>> whereExpressionDto, params Expression<Func<Dto, object>>[] whereExpressionDtos);
        Task<int> UpdateAsync(Expression<Func<Dto, bool>> whereExpressionDto, params Expression<Func<Dto, object>>[] whereExpressionDtos);
        /// <summary>
        /// Each tuple pairs a property selector with an object value.
        /// </summary>
        int Update(List<Dto> dtos, params (Expression<Func<Dto, object>> property, object value)[] propertyExpressionDtos);
        Task<int> UpdateAsync(List<Dto> dtos, params (Expression<Func<Dto, object>> property, object value)[] propertyExpressionDtos);
        int Update(Expression<Func<Dto, bool>> whereExpressionDto, params (Expression<Func<Dto, object>> property, object value)[] propertyExpressionDtos);
        Task<int> UpdateAsync(Expression<Func<Dto, bool>> whereExpressionDto, params (Expression<Func<Dto, object>> property, object value)[] propertyExpressionDtos);
        int UpdateWithout(Dto dto, params Expression<Func<Dto, object>>[] whereExpressionDtos);
        Task<int> UpdateWithoutAsync(Dto dto, params Expression<Func<Dto, object>>[] whereExpressionDtos);
        /// <summary>
        /// Delete accepts a DTO, a DTO list, a key or a DTO predicate.
        /// </summary>
        int Delete(Dto dto);
        Task<int> DeleteAsync(Dto dto);
        int Delete(List<Dto> dtos);
        Task<int> DeleteAsync(List<Dto> dtos);
        int Delete(string keyValue);
        Task<int> DeleteAsync(string keyValue);
        int Delete(Expression<Func<Dto, bool>> whereExpressionDto);
        Task<int> DeleteAsync(Expression<Func<Dto, bool>> whereExpressionDto);
        int ExecuteDelete(Expression<Func<Dto, bool>> whereExpressionDto);
        Task<int> ExecuteDeleteAsync(Expression<Func<Dto, bool>> whereExpressionDto);
    }
}
