/*
 * Declares the role service contract, extending the audit service for RoleEntity and RoleDto with
 * operations that take a role key value plus lists of user or permission keys. Role users are read
 * as IPage<UserDto> through a Page argument. Permission reads come in sync and async pairs, either
 * as DTO lists or as Permission trees whose parentId defaults to "Root".
 */
using Common.Frame.Contexts;
using Common.Frame.Dtos.Account;
using Common.Frame.Entities.Account;
using Common.Frame.Models.Account;
using Common.Service.Pager;
using Common.Service.Pager.Models;
using Common.Service.Services.Interfaces;

namespace Common.Frame.Services.Account.Interfaces;

public interface IRoleService : IAuditService<FrameContext, RoleEntity, RoleDto>
{
    Task<IPage<UserDto>> UserGetPageAsync(string keyValue, Page page);

    /// <summary>
    /// The add, delete and update calls share one shape: a role keyValue, a list of user ids, and
    /// an int result.
    /// </summary>
    Task<int> UserAddAsync(string keyValue, List<string> userIds);

    Task<int> UserDeleteAsync(string keyValue, List<string> userIds);

    Task<int> UserUpdateAsync(string keyValue, List<string> userIds);

    List<PermissionDto> PermissionGetDto(string keyValue);

    Task<List<PermissionDto>> PermissionGetDtoAsync(string keyValue);

    List<Permission> PermissionGetTree(string keyValue, string parentId = "Root");

    Task<List<Permission>> PermissionGetTreeAsync(string keyValue, string parentId = "Root");

    /// <summary>
    /// Takes the role keyValue and a whole list of permission keys in one call.
    /// </summary>
    Task<int> PermissionUpdateAsync(string keyValue, List<string> permissionKeyValues);
}
