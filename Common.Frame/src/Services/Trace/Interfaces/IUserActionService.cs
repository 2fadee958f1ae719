using Common.Frame.Contexts;
using Common.Frame.Dtos.Trace;
using Common.Frame.Entities.Trace;
using Common.Service.Services.Interfaces;

namespace Common.Frame.Services.Trace.Interfaces;

/// <summary>
/// The fixed-age deletes take no CancellationToken; only DeleteDayAsync does. Its day is a double,
/// so a value such as 0.5 can be passed; default 30.
/// </summary>
public interface IUserActionService : IAuditService<FrameContext, UserActionEntity, UserActionDto>
{
    #region Stamp

    /// <summary>
    /// 删除三个月前的戳记
    /// </summary>
    Task<int> DeleteM3Async();

    /// <summary>
    /// 删除一个月前的戳记
    /// </summary>
    Task<int> DeleteM1Async();

    /// <summary>
    /// 删除一周前的戳记
    /// </summary>
    Task<int> DeleteW1Async();

    /// <summary>
    /// 删除一天前的戳记
    /// </summary>
    Task<int> DeleteD1Async();

    /// <summary>
    /// 删除指定天数前的戳记（默认 30 天）
    /// </summary>
    Task<int> DeleteDayAsync(double day = 30, CancellationToken cancellationToken = default);

    /// <summary>
    /// 删除全部
    /// </summary>
    Task<int> DeleteAllAsync();

    #endregion
}
