/*
 * Extends the audit service for DictItemEntity and DictItemDto with a single paged query that
 * takes a dictId string and a Page and returns IPage<DictItemDto>.
 */
using Common.Frame.Contexts;
using Common.Frame.Dtos.Frame;
using Common.Frame.Entities.Frame;
using Common.Service.Pager;
using Common.Service.Pager.Models;
using Common.Service.Services.Interfaces;

namespace Common.Frame.Services.Frame.Interfaces;

/// <summary>
/// 数据字典明细 服务接口
/// </summary>
public interface IDictItemService : IAuditService<FrameContext, DictItemEntity, DictItemDto>
{
    Task<IPage<DictItemDto>> ToPageAsync(string dictId, Page page);
}
