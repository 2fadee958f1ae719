/*
 * Declares the notice service contract over NoticeEntity and NoticeDto, with paged reads split
 * into sent, received and unread-received views for one user id. Edits take lists of string ids
 * and return Task<int>: publish, revoke and read by notice id, or read by user id.
 */
using Common.Frame.Contexts;
using Common.Frame.Dtos.Frame;
using Common.Frame.Entities.Frame;
using Common.Service.Pager;
using Common.Service.Pager.Models;
using Common.Service.Services.Interfaces;

namespace Common.Frame.Services.Frame.Interfaces;

public interface INoticeService : IAuditService<FrameContext, NoticeEntity, NoticeDto>
{
    #region Get

    Task<IPage<NoticeDto>> SendGetPageAsync(string userId, Page page);

    Task<IPage<NoticeDto>> ReceiveGetPageAsync(string userId, Page page);

    Task<IPage<NoticeDto>> ReceiveNoReadGetPageAsync(string userId, Page page);

    #endregion

    #region Edit

    Task<int> PublishAsync(List<string> noticeIds);

    Task<int> RevokeAsync(List<string> noticeIds);

    Task<int> ReadByNoticeAsync(List<string> noticeIds);

    /// <summary>
    /// Unlike the other edit calls, this one takes user ids rather than notice ids.
    /// </summary>
    Task<int> ReadByUserAsync(List<string> userIds);

    #endregion
}
