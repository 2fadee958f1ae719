/*
 * Reads dictionary items by overriding the shared audit service's list and lookup queries. Each
 * query reads untracked entities with their parent Dict included, projects them to DictItemDto,
 * and applies the caller's filter to the projected DTO rather than to the entity. The paging
 * method adds a fixed DictId filter, and the list methods sort by SortNumber.
 */
using Common.Frame.Contexts;
using Common.Frame.Dtos.Frame;
using Common.Frame.Entities.Frame;
using Common.Frame.Services.Frame.Interfaces;
using Common.Service.Pager;
using Common.EntityFramework.Extensions;
using Common.EntityFramework.Services.Interfaces;
using Common.Mapping;
using Common.Service.Pager.Models;
using Common.Service.Service;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Common.Frame.Services.Frame;

/// <summary>
/// 字典项服务
/// </summary>
public class DictItemService(IRepository<FrameContext, DictItemEntity> repository, IValidator<DictItemDto> validator): AuditService<FrameContext, DictItemEntity, DictItemDto>(repository, validator), IDictItemService
{
    /// <summary>
    /// 转为分页
    /// </summary>
    /// <param name="dictId"></param>
    /// <param name="page"></param>
    /// <returns></returns>
    public async Task<IPage<DictItemDto>> ToPageAsync(string dictId, Page page)
    {
        // The filter runs after ProjectTo, so it compares DictItemDto.DictId, and no explicit
        // ordering is applied before the page is taken.
        return await Repository.Set<DictItemEntity>().AsNoTracking().Include(e => e.Dict).ProjectTo<DictItemDto>().Where(e => e.DictId == dictId).ToPageAsync(page).ConfigureAwait(false);
    }

    /// <summary>
    /// 转换为列表
    /// </summary>
    /// <param name="whereExpressionDto"></param>
    /// <returns></returns>
    public override List<DictItemDto> ToList(Expression<Func<DictItemDto, bool>>? whereExpressionDto)
    {
        // Items come back in ascending SortNumber order after the caller's filter, and the
        // collection expression runs the query synchronously into a new list.
        return [.. Repository.Set<DictItemEntity>().AsNoTracking().Include(e => e.Dict).ProjectTo<DictItemDto>().Where(whereExpressionDto).OrderBy(e => e.SortNumber)];
    }

    /// <summary>
    /// 转换为列表
    /// </summary>
    /// <param name="whereExpressionDto"></param>
    /// <returns></returns>
    public override async Task<List<DictItemDto>> ToListAsync(Expression<Func<DictItemDto, bool>>? whereExpressionDto)
    {
        // Same query and SortNumber order as ToList, awaited without capturing the synchronization
        // context.
        return await Repository.Set<DictItemEntity>().AsNoTracking().Include(e => e.Dict).ProjectTo<DictItemDto>().Where(whereExpressionDto).OrderBy(e => e.SortNumber).ToListAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike the list methods, no ordering is applied, so when several items match, SortNumber
    /// does not decide which one is returned.
    /// </summary>
    public override DictItemDto? FirstOrDefault(Expression<Func<DictItemDto, bool>>? whereExpressionDto)
    {
        return Repository.Set<DictItemEntity>().AsNoTracking().Include(e => e.Dict).ProjectTo<DictItemDto>().Where(whereExpressionDto).FirstOrDefault();
    }

    /// <summary>
    /// 查找
    /// </summary>
    /// <param name="whereExpressionDto"></param>
    /// <returns></returns>
    public override async Task<DictItemDto?> FirstOrDefaultAsync(Expression<Func<DictItemDto, bool>>? whereExpressionDto)
    {
        // Async form of FirstOrDefault with the same unordered filter, yielding null when nothing
        // matches.
        return await Repository.Set<DictItemEntity>().AsNoTracking().Include(e => e.Dict).ProjectTo<DictItemDto>().Where(whereExpressionDto).FirstOrDefaultAsync().ConfigureAwait(false);
    }
}
