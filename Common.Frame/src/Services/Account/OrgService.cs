/*
 * Manages an organisation tree and its user memberships on top of the audit base service. Single
 * lookups load the parent row along with the organisation. Tree and descendant queries load every
 * organisation once, group them by ParentId and walk that grouping recursively in memory.
 * Membership changes go through the UserOrgEntity repository inside CommitOrRollbackAsync.
 */
using Common.Service.Services.Interfaces;
using System.Linq.Expressions;
using Common.Service.Pager.Models;
using Common.Service.Pager;
using Common.EntityFramework.Services.Interfaces;
using Common.Frame.Contexts;
using Common.Frame.Entities.Account;
using Common.Frame.Models.Account;
using FluentValidation;
using Common.Frame.Dtos.Account;
using Common.Service.Services;
using Common.Service.Service;
using Common.Frame.Services.Account.Interfaces;
using Microsoft.EntityFrameworkCore;
using Common.Mapping;
using Common.EntityFramework.Extensions;

namespace Common.Frame.Services.Account
{
    /// <summary>
    /// 部门服务
    /// </summary>
    public class OrgService(IRepository<FrameContext, OrgEntity> repository, IValidator<OrgDto> validator) : AuditService<FrameContext, OrgEntity, OrgDto>(repository, validator), IOrgService
    {

        #region 查询
        /// <summary>
        /// 同步！顺带关联加载Parent
        /// </summary>
        public override OrgDto? FirstOrDefault(string keyValue)
        {
            // Include pulls the Parent row in the same query, so the mapped DTO can carry parent
            // data; AsNoTracking keeps the read-only entity out of the change tracker.
            return Mapper.Map<OrgDto>(Repository.Set().AsNoTracking().Where(e => e.Id == keyValue).Include(e => e.Parent).FirstOrDefault());
        }

        /// <summary>
        /// 异步！顺带关联加载Parent
        /// </summary>
        public override async Task<OrgDto?> FirstOrDefaultAsync(string keyValue)
        {
            var data = await Repository.Set().AsNoTracking().Where(e => e.Id == keyValue).Include(e => e.Parent).FirstOrDefaultAsync().ConfigureAwait(false);
            return Mapper.Map<OrgDto>(data);
        }

        /// <summary>
        /// 同步
        /// </summary>
        public List<Org> GetTree(string parentId = "Root")
        {
            // Every organisation is loaded and grouped by ParentId with ordinal comparison, so the
            // recursion below reads from memory and makes no further queries.
            var list = ToList(e => true);
            var orgs = list.ToLookup(e => e.ParentId, StringComparer.Ordinal);
            return GetTreeByParentId(orgs, parentId);
        }

        /// <summary>
        /// 异步
        /// </summary>
        public async Task<List<Org>> GetTreeAsync(string parentId = "Root")
        {
            var list = await ToListAsync(e => true).ConfigureAwait(false);
            var orgs = list.ToLookup(e => e.ParentId, StringComparer.Ordinal);
            return GetTreeByParentId(orgs, parentId);
        }
        /// <summary>
        /// Recursion follows ParentId links, so they must form a tree, since a cycle would recurse
        /// without end. A missing key in an ILookup yields an empty sequence, so a leaf ends the
        /// recursion with an empty list. For example, with A under Root and B under A,
        /// GetTree("Root") gives [A], where A has IsParent true and Children [B], and B has an
        /// empty Children list.
        /// </summary>
        private static List<Org> GetTreeByParentId(ILookup<string, OrgDto> orgs, string parentId)
        {
            //递归：当某次遍历时符合条件，则继续调用方法自己，直至!=true,返回结果
            return orgs[parentId]?.Select(e =>
            {
                // Children are built first, because their count decides IsParent and Children on
                // this node.
                var children = GetTreeByParentId(orgs, e.Id);
                return new Org()
                {
                    Data = e,
                    Id = e.Id,
                    Code = e.Code,
                    Name = e.Name,
                    Enable = e.IsEnable,
                    Open = true,
                    Checked = false,
                    IsParent = children.Count > 0,
                    Children = children.Count > 0 ? children : [],
                };
            }).ToList()!;
        }

        /// <summary>
        /// 同步，根据ids获取子孙节点ids
        /// </summary>
        public List<string> GetChildrenIds(List<string> keyValues)
        {
            var list = ToList(e => true);
            var orgs = list.ToLookup(e => e.ParentId, StringComparer.Ordinal);
            // The results are concatenated without removing duplicates, so ids that overlap in the
            // subtree, such as A and its child B, yield B twice.
            return keyValues.SelectMany(e => GetChildrenIdsByParentId(orgs, e)).ToList();
        }

        /// <summary>
        /// 异步，根据ids获取子孙节点ids
        /// </summary>
        public async Task<List<string>> GetChildrenIdsAsync(List<string> keyValues)
        {
            var list = await ToListAsync(e => true).ConfigureAwait(false);
            var orgs = list.ToLookup(e => e.ParentId, StringComparer.Ordinal);
            return keyValues.SelectMany(e => GetChildrenIdsByParentId(orgs, e)).ToList();
        }
        /// <summary>
        /// The walk is post-order: all descendants come first, then the id itself. With A→B→C,
        /// passing A yields C, B, A. The given id is returned even when no organisation has it.
        /// </summary>
        private static IEnumerable<string> GetChildrenIdsByParentId(ILookup<string, OrgDto> orgs, string parentId)
        {
            foreach (OrgDto child in orgs[parentId])
            {
                foreach (string childId in GetChildrenIdsByParentId(orgs, child.Id))
                {
                    yield return childId;
                }
            }
            yield return parentId;
        }

        /// <summary>
        /// 异步，部门对应用户分页查询
        /// </summary>
        public async Task<IPage<UserDto>> UserGetPageAsync(string keyValue, Page page)
        {
            // The filter, the join from the organisation through UserOrgs to User, and the
            // projection to UserDto are all built into one query before paging is applied.
            return await Repository.Set().AsNoTracking().Where(e => e.Id == keyValue).SelectMany(e => e.UserOrgs).Select(e => e.User).ProjectTo<UserDto>().ToPageAsync(page).ConfigureAwait(false);
        }
        #endregion

        #region 增删改

        /// <summary>
        /// 异步，部门添加用户
        /// 单次异步流程：一次 ToListAsync 读出已有用户ID，内存差集，再一次 AddRangeAsync。
        /// </summary>
        public async Task<int> UserAddAsync(string keyValue, List<string> userIds)
        {
            string[] keySet = NormalizeKeys(userIds);
            // If no keys remain after NormalizeKeys, the method returns 0 and never calls
            // CommitOrRollbackAsync.
            if (keySet.Length == 0) return 0;
            return await Repository.CommitOrRollbackAsync(async () =>
            {
                IRepository<FrameContext, UserOrgEntity> repositoryUserOrg = Repository.GetRepository<UserOrgEntity>();

                //已关联过的userId集合（去重）
                List<string> existing = await repositoryUserOrg.DbContext.Set<UserOrgEntity>().Where(e => e.OrgId == keyValue).Select(e => e.UserId).ToListAsync().ConfigureAwait(false);
                // Ordinal matching keeps this check consistent with the ordinal lookups used
                // elsewhere in the service.
                HashSet<string> existingUserIds = existing.ToHashSet(StringComparer.Ordinal);

                //仅新增不存在的 userId
                List<UserOrgEntity> toAdd = keySet.Where(e => !existingUserIds.Contains(e)).Select(e => new UserOrgEntity { OrgId = keyValue, UserId = e }).ToList();
                // Only user ids not already linked to this organisation are added, so repeating a
                // call does not duplicate membership rows.
                if (toAdd.Count > 0) await repositoryUserOrg.DbContext.Set<UserOrgEntity>().AddRangeAsync(toAdd).ConfigureAwait(false);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// 部门删除用户
        /// ExecuteDeleteAsync直接生成批量删除 SQL（DELETE ... WHERE OrgId = @orgId AND UserId IN (...)）
        /// </summary>
        public async Task<int> UserDeleteAsync(string keyValue, List<string> userIds)
        {
            string[] keySet = NormalizeKeys(userIds);
            if (keySet.Length == 0) return 0;
            return await Repository.CommitOrRollbackAsync(async () =>
            {
                IRepository<FrameContext, UserOrgEntity> repositoryUserOrg = Repository.GetRepository<UserOrgEntity>();
                // The delete touches only this organisation's rows whose UserId is in the
                // normalized key set.
                await repositoryUserOrg.ExecuteDeleteAsync(e => e.OrgId == keyValue && keySet.Contains(e.UserId)).ConfigureAwait(false);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// 异步，部门更新用户
        /// </summary>
        public async Task<int> UserUpdateAsync(string keyValue, List<string> userIds)
        {
            // Unlike add and delete, there is no early return here: an empty list still removes
            // every membership of the organisation.
            string[] keySet = NormalizeKeys(userIds);
            return await Repository.CommitOrRollbackAsync(async () =>
            {
                IRepository<FrameContext, UserOrgEntity> repositoryUserOrg = Repository.GetRepository<UserOrgEntity>();
                // Deleting all existing links before adding the new set makes the list given by
                // the caller replace the membership, so ids that were submitted again are not left
                // twice.
                await repositoryUserOrg.ExecuteDeleteAsync(e => e.OrgId == keyValue).ConfigureAwait(false);
                if (keySet.Length > 0) await repositoryUserOrg.DbContext.Set<UserOrgEntity>().AddRangeAsync(keySet.Select(e => new UserOrgEntity { UserId = e, OrgId = keyValue })).ConfigureAwait(false);
            }).ConfigureAwait(false);
        }
        #endregion
    }
}
