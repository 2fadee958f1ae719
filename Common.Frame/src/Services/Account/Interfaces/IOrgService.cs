using Common.Frame.Contexts;
using Common.Frame.Dtos.Account;
using Common.Frame.Entities.Account;
using Common.Frame.Models.Account;
using Common.Service.Pager;
using Common.Service.Pager.Models;
using Common.Service.Services.Interfaces;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Common.Frame.Services.Account.Interfaces
{
    /// <summary>
    /// AccountOrgService
    /// </summary>
    public interface IOrgService : IAuditService<FrameContext, OrgEntity, OrgDto>
    {

        /// <summary>
        /// GetTree
        /// </summary>
        /// <param name="parentId">parentId</param>
        /// <returns></returns>
        List<Org> GetTree(string parentId = "Root");

        /// <summary>
        /// GetTreeAsync
        /// </summary>
        /// <param name="parentId">parentId</param>
        /// <returns></returns>
        Task<List<Org>> GetTreeAsync(string parentId = "Root");

        /// <summary>
        /// GetChildrenIds
        /// </summary>
        /// <param name="keyValues">keyValues</param>
        /// <returns></returns>
        List<string> GetChildrenIds(List<string> keyValues);

        /// <summary>
        /// GetChildrenIdsAsync
        /// </summary>
        /// <param name="keyValues">keyValues</param>
        /// <returns></returns>
        Task<List<string>> GetChildrenIdsAsync(List<string> keyValues);
        

        /// <summary>
        /// UserGetPageAsync
        /// </summary>
        /// <param name="keyValue">keyValue</param>
        /// <param name="page">page</param>
        /// <returns></returns>
        Task<IPage<UserDto>> UserGetPageAsync(string keyValue, Page page);

        /// <summary>
        /// UserAddAsync
        /// </summary>
        /// <param name="keyValue">keyValue</param>
        /// <param name="userIds">userIds</param>
        /// <returns></returns>
        Task<int> UserAddAsync(string keyValue, List<string> userIds);

        /// <summary>
        /// UserDeleteAsync
        /// </summary>
        /// <param name="keyValue">keyValue</param>
        /// <param name="userIds">userIds</param>
        /// <returns></returns>
        Task<int> UserDeleteAsync(string keyValue, List<string> userIds);

        /// <summary>
        /// UserUpdateAsync
        /// </summary>
        /// <param name="keyValue">keyValue</param>
        /// <param name="userIds">userIds</param>
        /// <returns></returns>
        Task<int> UserUpdateAsync(string keyValue, List<string> userIds);

    }
}
