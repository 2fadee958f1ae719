using Common.EntityFramework.Extensions;
using Common.EntityFramework.Services.Interfaces;
using Common.Frame.Consts.Frame;
using Common.Frame.Contexts;
using Common.Frame.Dtos.Frame;
using Common.Frame.Entities.Frame;
using Common.Mapping;
using Common.Service.Pager;
using Common.Service.Pager.Models;
using Common.Service.Service;
using Common.Frame.Services.Frame.Interfaces;
using FluentValidation;
using Microsoft.EntityFrameworkCore;

namespace Common.Frame.Services.Frame;

/// <summary>
/// 通知模块的服务实现, 覆盖发布、撤回、已读与基于 UserNoticeEntity 的分页查询.
/// </summary>
public class NoticeService : AuditService<FrameContext, NoticeEntity, NoticeDto>, INoticeService
{
    /// <summary>
    /// 构造通知服务.
    /// </summary>
    /// <param name="repository">依赖注入的仓储.</param>
    /// <param name="validator">NoticeDto 的校验器.</param>
    public NoticeService(IRepository<FrameContext, NoticeEntity> repository, IValidator<NoticeDto> validator)
        : base(repository, validator)
    {
    }

    /// <summary>
    /// 按通知的 UserId 筛选的通知列表 (不依赖读者).
    /// </summary>
    /// <param name="userId">当前用户 Id.</param>
    /// <param name="page">分页参数.</param>
    /// <returns>分页结果.</returns>
    public async Task<IPage<NoticeDto>> SendGetPageAsync(string userId, Page page)
    {
        // This filters on the notice's own UserId column only, compared as a whole string. No
        // reader rows are consulted, and notices in any state are returned.
        return await this.Repository.Set()
            .AsNoTracking()
            .Where(e => e.UserId == userId)
            .ProjectTo<NoticeDto>()
            .ToPageAsync(page)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// 接收者视角通知列表 (仅已发布通知).
    /// </summary>
    /// <param name="userId">当前用户 Id.</param>
    /// <param name="page">分页参数.</param>
    /// <returns>分页结果.</returns>
    public async Task<IPage<NoticeDto>> ReceiveGetPageAsync(string userId, Page page)
    {
        // The Published filter applies to the notice before it is flattened to its reader rows.
        // Each row becomes one DTO, so paging counts reader rows.
        return await this.Repository.Set()
            .AsNoTracking()
            .Where(e => e.State == NoticeConst.State.Published)
            .SelectMany(e => e.UserNotices)
            .Where(e => e.UserId == userId)
            .ProjectTo<NoticeDto>(ConfigureUserNoticeMapper)
            .ToPageAsync(page)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// 接收者未读通知列表 (仅已发布且未读).
    /// </summary>
    /// <param name="userId">当前用户 Id.</param>
    /// <param name="page">分页参数.</param>
    /// <returns>分页结果.</returns>
    public async Task<IPage<NoticeDto>> ReceiveNoReadGetPageAsync(string userId, Page page)
    {
        // This is the same flattening as the full receive list, further limited to rows not yet
        // read.
        return await this.Repository.Set()
            .AsNoTracking()
            .Where(e => e.State == NoticeConst.State.Published)
            .SelectMany(e => e.UserNotices)
            .Where(e => e.UserId == userId && !e.IsRead)
            .ProjectTo<NoticeDto>(ConfigureUserNoticeMapper)
            .ToPageAsync(page)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// 配置 NoticeDto 投影映射器, 使 UserNoticeEntity → NoticeDto 的映射走 "Notice" 导航属性,
    /// 并保留 UserId 与 IsRead.
    /// </summary>
    /// <param name="options">MapOptions 实例.</param>
    private static void ConfigureUserNoticeMapper(MapOptions options)
    {
        options.Configure<UserNoticeEntity, NoticeDto>()
            .Nested("Notice")
            .Keep("UserId", "IsRead");
    }

    /// <summary>
    /// 发布通知 - 将尚未发布的通知 State 设为 Published, 同时为通知指定的读者生成尚不存在的读者记录.
    /// </summary>
    /// <param name="noticeIds">需要发布的通知 Id 列表.</param>
    /// <returns>提交事务返回的结果.</returns>
    public async Task<int> PublishAsync(List<string> noticeIds)
    {
        // An empty key set returns 0 without opening a transaction or touching the database.
        var keySet = NormalizeKeys(noticeIds);
        if (keySet.Length == 0)
        {
            return 0;
        }

        return await this.Repository.CommitOrRollbackAsync(async () =>
        {
            // The already-published ids are read before the update. Once the update has run, every
            // requested notice would look published.
            var publishedIds = (await this.Repository.Set()
                    .AsNoTracking()
                    .Where(e => keySet.Contains(e.Id) && e.State == NoticeConst.State.Published)
                    .Select(e => e.Id)
                    .ToArrayAsync()
                    .ConfigureAwait(false))
                .ToList();
            // A single timestamp is shared by every row in the batch. It is local time, not UTC.
            var now = DateTime.Now;
            var context = this.Repository.DbContext;

            // ExecuteUpdateAsync writes straight to the database and bypasses the change tracker.
            // Excluding notices that are already published keeps their original PublishTime.
            await context
                .Set<NoticeEntity>()
                .Where(e => keySet.Contains(e.Id) && !publishedIds.Contains(e.Id))
                .ExecuteUpdateAsync(s => s
                    .SetProperty(b => b.State, NoticeConst.State.Published)
                    .SetProperty(b => b.PublishTime, now))
                .ConfigureAwait(false);

            // Reader lists are read after the state update and include notices that were already
            // published, so missing reader rows are also added for those.
            var noticeUsers = await context
                .Set<NoticeEntity>()
                .AsNoTracking()
                .Where(e => keySet.Contains(e.Id))
                .Select(e => new ValueTuple<string, string, string[]?, string[]>(e.Id, e.Target, e.TargetUsers, e.UserNotices.Select(u => u.UserId).ToArray()))
                .ToListAsync()
                .ConfigureAwait(false);

            foreach (var (noticeId, target, targetUsers, readerIds) in noticeUsers)
            {
                // Notices whose Target is exactly "All" get no per-reader rows here, so the
                // receive queries, which go through UserNotices, never list them.
                if (target == NoticeConst.Target.All)
                {
                    continue;
                }

                // Except is a set difference, so it drops both readers who already have a row and
                // duplicate ids. For example, TargetUsers ["a","b","a"] with existing reader "b"
                // yields only "a".
                var userNotices = (targetUsers ?? [])
                    .Except(readerIds)
                    .Select(id => new UserNoticeEntity { NoticeId = noticeId, UserId = id });

                // The new rows are only added to the context and are not written until the context
                // saves.
                context.NoticeUsers.AddRange(userNotices);
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// 撤回通知 — 将 State 改为 Revoked 并记录撤回时间.
    /// </summary>
    /// <param name="noticeIds">需要撤回的通知 Id 列表.</param>
    /// <returns>提交事务返回的结果.</returns>
    public async Task<int> RevokeAsync(List<string> noticeIds)
    {
        // An empty key set returns 0 without opening a transaction.
        var keySet = NormalizeKeys(noticeIds);
        if (keySet.Length == 0)
        {
            return 0;
        }

        return await this.Repository.CommitOrRollbackAsync(async () =>
        {
            var now = DateTime.Now;
            // Every requested notice is set to Revoked whatever its current state. Revoking the
            // same notice again overwrites RevokeTime.
            await this.Repository.DbContext
                .Set<NoticeEntity>()
                .Where(e => keySet.Contains(e.Id))
                .ExecuteUpdateAsync(s => s
                    .SetProperty(b => b.State, NoticeConst.State.Revoked)
                    .SetProperty(b => b.RevokeTime, now))
                .ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// 按通知 ID 列表批量标记已读 — 在 UserNoticeEntity 上使用 ExecuteUpdateAsync 批量更新.
    /// </summary>
    /// <param name="noticeIds">通知 Id 列表.</param>
    /// <returns>受影响的 UserNoticeEntity 数量.</returns>
    public async Task<int> ReadByNoticeAsync(List<string> noticeIds)
    {
        var keySet = NormalizeKeys(noticeIds);
        if (keySet.Length == 0)
        {
            return 0;
        }

        var now = DateTime.Now;
        // Only unread rows are touched, so rows that are already read keep their first ReadTime.
        // The return value counts only rows that changed.
        return await this.Repository.DbContext
            .Set<UserNoticeEntity>()
            .Where(e => keySet.Contains(e.NoticeId) && !e.IsRead)
            .ExecuteUpdateAsync(s => s
                .SetProperty(b => b.IsRead, true)
                .SetProperty(b => b.ReadTime, now))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// 按用户 ID 列表批量标记已读 — 标记指定用户的所有未读通知.
    /// </summary>
    /// <param name="userIds">用户 Id 列表.</param>
    /// <returns>受影响的 UserNoticeEntity 数量.</returns>
    public async Task<int> ReadByUserAsync(List<string> userIds)
    {
        var keySet = NormalizeKeys(userIds);
        if (keySet.Length == 0)
        {
            return 0;
        }

        var now = DateTime.Now;
        // Every unread row of the given users is marked, including rows for notices that are not
        // published.
        return await this.Repository.DbContext
            .Set<UserNoticeEntity>()
            .Where(e => keySet.Contains(e.UserId) && !e.IsRead)
            .ExecuteUpdateAsync(s => s
                .SetProperty(b => b.IsRead, true)
                .SetProperty(b => b.ReadTime, now))
            .ConfigureAwait(false);
    }
}
