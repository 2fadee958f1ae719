/*
 * Provides audit operations over user-action records. Set() projects entities without change
 * tracking into DTOs, using a shared mapping configuration. Each dated delete computes a cutoff
 * from local DateTime.Now minus a period. It bulk-deletes every row whose CreateAt is strictly
 * earlier through the repository's ExecuteDeleteAsync and returns the affected count. For example,
 * DeleteDayAsync(0.5) called at 12:00 removes rows created before 00:00 that day. Among the delete
 * methods, only DeleteDayAsync forwards a cancellation token. DeleteAllAsync passes a predicate
 * that is true for every row.
 */
using Common.Frame.Contexts;
using Common.Frame.Dtos.Trace;
using Common.Frame.Entities.Account;
using Common.Frame.Entities.Trace;
using Common.EntityFramework.Extensions;
using Common.EntityFramework.Services.Interfaces;
using Common.Frame.Services.Trace.Interfaces;
using Common.Mapping;
using Common.Service.Service;
using Common.Service.Services.Interfaces;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace Common.Frame.Services.Trace
{
    /// <summary>服务</summary>
    public class UserActionService(IRepository<FrameContext, UserActionEntity> repository, IValidator<UserActionDto> validator)
    : AuditService<FrameContext, UserActionEntity, UserActionDto>(repository, validator)
    , IUserActionService
    {
        /// <summary>查询集合 过滤 别名 视图 表</summary>
        public override IQueryable<UserActionDto> Set()
        => Repository.Set().AsNoTracking().ProjectTo<UserActionDto>(ConfigureMapper);
        /// <summary>
        /// Built once and reused by every Set() call. It configures the UserActionEntity to
        /// UserActionDto projection and hands the entity's User navigation, the DTO's User and a
        /// Username member to Expand.
        /// </summary>
        private static readonly System.Action<MapOptions> ConfigureMapper = options => options
            .Configure<UserActionEntity, UserActionDto>()
            .Expand(e => e.User, e => e.User, e => e.Username);
        /// <summary>删除三月前的日志</summary>
        public Task<int> DeleteM3Async() => DeleteBeforeAsync(System.DateTime.Now.AddMonths(-3));
        /// <summary>删除一月前的日志</summary>
        public Task<int> DeleteM1Async() => DeleteBeforeAsync(System.DateTime.Now.AddMonths(-1));
        /// <summary>删除一星期前的日志</summary>
        public Task<int> DeleteW1Async() => DeleteBeforeAsync(System.DateTime.Now.AddDays(-7));
        /// <summary>删除一天前日志</summary>
        public Task<int> DeleteD1Async() => DeleteBeforeAsync(System.DateTime.Now.AddDays(-1));
        /// <summary>删除指定天数日志</summary>
        /// <param name="day">天数 </param>
        /// <param name="cancellationToken">令牌</param>
        public Task<int> DeleteDayAsync(double day = 30, CancellationToken cancellationToken = default) => DeleteBeforeAsync(System.DateTime.Now.AddDays(-day), cancellationToken);
        /// <summary>删除所有日志</summary>
        public Task<int> DeleteAllAsync() => Repository.ExecuteDeleteAsync(e => true);
        /// <summary>删除早于指定时间的日志</summary>
        /// <param name="before">时间</param>
        /// <param name="cancellationToken">令牌</param>
        private Task<int> DeleteBeforeAsync(System.DateTime before, CancellationToken cancellationToken = default)
        => Repository.ExecuteDeleteAsync(e => e.CreateAt < before, cancellationToken);
    }
}
