using Common.Frame.Contexts;
using Common.Frame.Dtos.Frame;
using Common.Frame.Entities.Frame;
using Common.Service.Services.Interfaces;

namespace Common.Frame.Services.Frame.Interfaces;

/// <summary>
/// 数据字典 服务接口
/// </summary>
public interface IDictService : IAuditService<FrameContext, DictEntity, DictDto>
{
}
