using Common.Frame.Contexts;
using Common.Frame.Dtos.Trace;
using Common.Frame.Entities.Trace;
using Common.Service.Service;
using Common.Service.Services.Interfaces;
using FluentValidation;
using System.Threading;
using System.Threading.Tasks;
using Common.Frame.Services.Trace.Interfaces;
using Common.EntityFramework.Services.Interfaces;
namespace Common.Frame.Services.Trace
{
    /// <summary>服务</summary>
    public class DataAuditService(IRepository<FrameContext, DataAuditEntity> repository, IValidator<DataAuditDto> validator)
    : AuditService<FrameContext, DataAuditEntity, DataAuditDto>(repository, validator)
    , IDataAuditService
    {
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
