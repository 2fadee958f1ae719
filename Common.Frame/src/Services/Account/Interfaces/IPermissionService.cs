/*
 * Declares the permission service contract over FrameContext, PermissionEntity and PermissionDto,
 * extending the generic audit service with lookups keyed by a user id string. Most queries come as
 * a synchronous and a Task-returning pair, but the target lookups are async only. Tree queries
 * return Permission models rather than DTOs and take a parentId that defaults to the literal
 * "Root".
 */
using Common.Frame.Contexts;
using Common.Frame.Dtos.Account;
using Common.Frame.Entities.Account;
using Common.Frame.Models.Account;
using Common.Service.Services.Interfaces;

namespace Common.Frame.Services.Account.Interfaces;

public interface IPermissionService : IAuditService<FrameContext, PermissionEntity, PermissionDto>
{
    List<PermissionDto> GetListByUserId(string userId);

    Task<List<PermissionDto>> GetListByUserIdAsync(string userId);

    List<Permission> GetTreeByUserId(string userId, string parentId = "Root");

    Task<List<Permission>> GetTreeByUserIdAsync(string userId, string parentId = "Root");

    /// <summary>
    /// 获取该主键的子级 Id 集合（包括当前主键）
    /// </summary>
    /// <param name="keyValues">主键值集合</param>
    List<string> GetChildrenIds(List<string> keyValues);

    /// <summary>
    /// 获取该主键的子级 Id 集合（包括当前主键）
    /// </summary>
    /// <param name="keyValues">主键值集合</param>
    Task<List<string>> GetChildrenIdsAsync(List<string> keyValues);

    /// <summary>
    /// GetTargetAsync returns the matching DTO list, while CheckTargetAsync answers with only a
    /// bool for the same userId and target pair.
    /// </summary>
    Task<List<PermissionDto>> GetTargetAsync(string userId, string target);

    Task<bool> CheckTargetAsync(string userId, string target);
}
