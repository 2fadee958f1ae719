/*
 * Declares the user service contract over UserEntity and UserDto, adding paged queries, username
 * lookups and password operations to the audit service. Username fetches and existence checks come
 * in sync and async pairs. The password overloads take either one key value or a list of them,
 * with a single password string. A UserDto can be turned into a UserIdentity or into a list of
 * System.Security.Claims claims.
 */
using Common.AspNetCore.Models;
using Common.Frame.Contexts;
using Common.Frame.Dtos.Account;
using Common.Frame.Entities.Account;
using Common.Service.Pager;
using Common.Service.Pager.Models;
using Common.Service.Services.Interfaces;
using System.Security.Claims;

namespace Common.Frame.Services.Account.Interfaces;

public interface IUserService : IAuditService<FrameContext, UserEntity, UserDto>
{
    Task<IPage<UserDto>> ToPageAsync(string orgId, Page page);

    /// <summary>
    /// 查询框的下拉数据
    /// </summary>
    Task<IPage<UserDto>> SelectGetPageAsync(Page page);

    #region 用户名

    UserDto GetEntityByUsername(string username);

    Task<UserDto> GetEntityByUsernameAsync(string username);

    bool ExistUsername(string username);

    Task<bool> ExistUsernameAsync(string username);

    #endregion 用户名

    #region 密碼

    Task<int> PasswordAsync(string keyValue, string password);

    /// <summary>
    /// The whole list of key values is passed with one shared password string.
    /// </summary>
    Task<int> PasswordAsync(List<string> keyValues, string password);

    UserIdentity ToUserIdentity(UserDto userDto);

    List<Claim> ToClaims(UserDto userDto);

    #endregion 密碼
}
