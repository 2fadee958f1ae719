/*
 * Reads permissions as DTOs, either one by key with its parent loaded or as a list per user.
 * System users get every permission and other users only those granted through their roles.
 * Per-user lists can be grouped by ParentId and walked recursively into a nested tree. A lookup
 * over all permissions also expands given ids into those ids plus every descendant.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Common.EntityFramework.Extensions;
using Common.Frame.Contexts;
using Common.Frame.Dtos.Account;
using Common.Frame.Entities.Account;
using Common.Frame.Models.Account;
using Common.Mapping;
using Microsoft.EntityFrameworkCore;

namespace Common.Frame.Services.Account
{
    public partial class PermissionService
    {
        /// <inheritdoc />
        public override PermissionDto FirstOrDefault(string keyValue)
        {
            // Loads the Parent navigation with the row, untracked. When no id matches, the query
            // yields null before mapping.
            return Repository
                .Set<FrameContext, PermissionEntity>()
                .AsNoTracking()
                .Where(e => e.Id == keyValue)
                .Include(e => e.Parent)
                .FirstOrDefault()
                .Map<PermissionDto>();
        }

        /// <inheritdoc />
        public override async Task<PermissionDto> FirstOrDefaultAsync(string keyValue)
        {
            return (await Repository
                .Set<FrameContext, PermissionEntity>()
                .AsNoTracking()
                .Where(e => e.Id == keyValue)
                .Include(e => e.Parent)
                .FirstOrDefaultAsync()
                .ConfigureAwait(false))
                .Map<PermissionDto>();
        }

        /// <inheritdoc />
        public List<PermissionDto> GetListByUserId(string userId)
        {
            // A system user's list also holds disabled permissions, because the full set is not
            // filtered by IsEnable. The SortNumber order carries into the lookup, so siblings in
            // the tree keep it.
            var source = IsSystemUser(userId) ? Repository.Set<FrameContext, PermissionEntity>().AsNoTracking() : UserPermissions(userId);
            return source
                .OrderBy(e => e.SortNumber)
                .ProjectTo<PermissionDto>()
                .ToList();
        }

        /// <inheritdoc />
        public async Task<List<PermissionDto>> GetListByUserIdAsync(string userId)
        {
            var source = await IsSystemUserAsync(userId).ConfigureAwait(false) ? Repository.Set<FrameContext, PermissionEntity>().AsNoTracking() : UserPermissions(userId);
            return await source
                .OrderBy(e => e.SortNumber)
                .ProjectTo<PermissionDto>()
                .ToListAsync()
                .ConfigureAwait(false);
        }

        /// <inheritdoc />
        public List<Permission> GetTreeByUserId(string userId, string parentId = "Root")
        {
            // Groups by ParentId with ordinal, case-sensitive matching. Only the user's own
            // permissions are in the lookup, so a held child whose parent is not held is never
            // reached from Root.
            var permissions = GetListByUserId(userId).ToLookup(e => e.ParentId, StringComparer.Ordinal);

            return GetTreeByParentId(permissions, parentId);
        }

        /// <inheritdoc />
        public async Task<List<Permission>> GetTreeByUserIdAsync(string userId, string parentId = "Root")
        {
            var permissions = (await GetListByUserIdAsync(userId).ConfigureAwait(false)).ToLookup(e => e.ParentId, StringComparer.Ordinal);

            return GetTreeByParentId(permissions, parentId);
        }

        /// <summary>
        /// 通过父级编码获取树状权限
        /// </summary>
        private static List<Permission> GetTreeByParentId(ILookup<string, PermissionDto> permissions, string parentId)
        {
            // Indexing the lookup with an id that has no group yields an empty sequence, which
            // ends the recursion at a leaf. ParentId links must form no cycle, or the recursion
            // never ends.
            return permissions[parentId].Select(e =>
              {
                  var children = GetTreeByParentId(permissions, e.Id);
                  // Open is always true and Checked always false. A leaf gets IsParent false and
                  // an empty Children list rather than null.
                  return new Permission
                  {
                      Data = e,
                      Id = e.Id,
                      Code = e.Code,
                      Name = e.Name,
                      Icon = e.Icon,
                      Target = e.Target,
                      Enable = e.IsEnable,
                      Open = true,
                      Checked = false,
                      IsParent = children.Count > 0,
                      Children = children.Count > 0 ? children : []
                  };
              })
              .ToList();
        }

        /// <inheritdoc />
        public List<string> GetChildrenIds(List<string> keyValues)
        {
            // Loads every permission regardless of user through the base query, using an
            // always-true filter.
            var permissions = this.ToList(e => true).ToLookup(e => e.ParentId, StringComparer.Ordinal);
            // Keys are not merged, so passing A together with its child B lists B's subtree twice.
            return keyValues.SelectMany(e => GetChildrenIdsByParentId(permissions, e)).ToList();
        }

        /// <inheritdoc />
        public async Task<List<string>> GetChildrenIdsAsync(List<string> keyValues)
        {
            var permissions = (await this.ToListAsync(e => true).ConfigureAwait(false)).ToLookup(e => e.ParentId, StringComparer.Ordinal);
            return keyValues.SelectMany(e => GetChildrenIdsByParentId(permissions, e)).ToList();
        }

        /// <summary>
        /// 通过父级编码获取所有子级编码
        /// </summary>
        private static IEnumerable<string> GetChildrenIdsByParentId(ILookup<string, PermissionDto> permissions, string parentId)
        {
            // Walks depth-first in post-order: for A with child B and grandchild C it yields C,
            // then B, then A. The given id is yielded even if no permission has it.
            foreach (var item in permissions[parentId])
            {
                foreach (var child in GetChildrenIdsByParentId(permissions, item.Id))
                {
                    yield return child;
                }
            }

            yield return parentId;
        }

        /// <inheritdoc />
        public async Task<List<PermissionDto>> GetTargetAsync(string userId, string target)
        {
            var source = await IsSystemUserAsync(userId).ConfigureAwait(false) ? Repository.Set<FrameContext, PermissionEntity>().AsNoTracking() : UserPermissions(userId);
            // Returns every permission whose Target matches exactly. An empty list means none
            // match or the user holds none.
            var permission = source.Where(e => e.Target == target);
            return await permission
                .ProjectTo<PermissionDto>()
                .ToListAsync()
                .ConfigureAwait(false);
        }
    }
}
