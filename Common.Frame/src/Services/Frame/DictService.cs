using Common.Frame.Contexts;
using Common.Frame.Dtos.Frame;
using Common.Frame.Entities.Frame;
using Common.Frame.Services.Frame.Interfaces;
using Common.EntityFramework.Services.Interfaces;
using Common.Service.Service;
using FluentValidation;

namespace Common.Frame.Services.Frame;

/// <summary>
/// 字典服务
/// </summary>
public class DictService(IRepository<FrameContext, DictEntity> repository, IValidator<DictDto> validator) : AuditService<FrameContext, DictEntity, DictDto>(repository, validator), IDictService
{
}
