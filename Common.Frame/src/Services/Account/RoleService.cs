/*
 * Manages a role's user and permission assignments on top of the audited role CRUD that the base
 * service supplies. Membership and permission changes first pass their id lists through
 * NormalizeKeys, then run their database work inside Repository.CommitOrRollbackAsync, whose int
 * result each method returns. Reads use no-tracking queries that start at the role row and follow
 * its join collections. The permission tree methods load every permission plus the role's granted
 * ids, then build a nested, checked tree in memory with one shared recursive helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common.EntityFramework.Extensions;
using Common.EntityFramework.Services.Interfaces;
using Common.Frame.Contexts;
using Common.Frame.Dtos.Account;
using Common.Frame.Entities.Account;
using Common.Frame.Models.Account;
using Common.Frame.Services.Account.Interfaces;
using Common.Mapping;
using Common.Service.Pager;
using Common.Service.Pager.Models;
using Common.Service.Service;
using FluentValidation;
using Microsoft.EntityFrameworkCore;

namespace Common.Frame.Services.Account;

/// <summary>
/// Role service that adds user-membership and permission operations to the audited CRUD of its base
/// class.
/// </summary>
public class RoleService : AuditService<FrameContext, RoleEntity, RoleDto>, IRoleService
{
    public RoleService
    (
        IRepository<FrameContext, RoleEntity> repository,
        IValidator<RoleDto> validator
    ) : base(repository, validator)
    {
    }


    /// <summary>
    /// Filters roles to the one with this id, flattens its UserRoles join rows to their users and
    /// projects them to UserDto before paging.
    /// </summary>
    public async Task<IPage<UserDto>> UserGetPageAsync(string keyValue, Page page)
    {
        return await Repository.Set()
                               .AsNoTracking()
                               .Where(e => e.Id == keyValue)
                               .SelectMany(e => e.UserRoles)
                               .Select(e => e.User)
                               .ProjectTo<UserDto>()
                               .ToPageAsync(page)
                               .ConfigureAwait(false);
    }

    /// <summary>
    /// Adds only the pairs that are missing, so repeated calls do not insert duplicate join rows.
    /// </summary>
    public async Task<int> UserAddAsync(string keyValue, List<string> userIds)
    {
        var keySet = NormalizeKeys(userIds);
        // An empty key list returns 0 at once and never opens a transaction.
        if (keySet.Length == 0)
        {
            return 0;
        }

        return await Repository.CommitOrRollbackAsync(async () =>
        {
            // Reads the user ids already linked to the role, with ordinal comparison, inside the
            // same transaction as the insert.
            var existingUserIds = (await Repository.GetRepository<UserRoleEntity>()
                                                   .DbContext.Set<UserRoleEntity>()
                                                   .Where(e => e.RoleId == keyValue)
                                                   .Select(e => e.UserId)
                                                   .ToListAsync()
                                                   .ConfigureAwait(false))
                                  .ToHashSet(StringComparer.Ordinal);
            // For example, existing {a, b} and keys {b, c} give one new row, for c.
            var entities = keySet.Where(e => !existingUserIds.Contains(e))
                                 .Select(e => new UserRoleEntity { RoleId = keyValue, UserId = e })
                                 .ToList();
            // When every key is already linked, nothing is staged and the commit has no join rows
            // to insert.
            if (entities.Count > 0)
            {
                await Repository.DbContext
                                .Set<UserRoleEntity>()
                                .AddRangeAsync(entities)
                                .ConfigureAwait(false);
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes the role's links to the given users in one bulk delete. Ids that are not linked
    /// match no rows.
    /// </summary>
    public async Task<int> UserDeleteAsync(string keyValue, List<string> userIds)
    {
        var keySet = NormalizeKeys(userIds);
        if (keySet.Length == 0)
        {
            // As in UserAddAsync, an empty list skips the transaction and returns 0.
            return 0;
        }

        return await Repository.CommitOrRollbackAsync(async () =>
        {
            await Repository.GetRepository<UserRoleEntity>()
                            .ExecuteDeleteAsync(e => e.RoleId == keyValue && keySet.Contains(e.UserId))
                            .ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Replaces the role's whole membership with the given list. Unlike Add and Delete, an empty
    /// list does not return early, so it clears every user from the role.
    /// </summary>
    public async Task<int> UserUpdateAsync(string keyValue, List<string> userIds)
    {
        var keySet = NormalizeKeys(userIds);
        return await Repository.CommitOrRollbackAsync(async () =>
        {
            // Deleting every existing link before staging the new rows makes the final set exactly
            // the keys given, for example old {a, b} with new {b, c} ends as {b, c}.
            await Repository.GetRepository<UserRoleEntity>().ExecuteDeleteAsync(e => e.RoleId == keyValue)
                            .ConfigureAwait(false);
            if (keySet.Length > 0)
            {
                await Repository.DbContext
                                .Set<UserRoleEntity>()
                                .AddRangeAsync(keySet.Select(e => new UserRoleEntity { UserId = e, RoleId = keyValue }))
                                .ConfigureAwait(false);
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Synchronous form of PermissionGetDtoAsync. It returns the permissions granted directly to
    /// the role through RolePermissions.
    /// </summary>
    public List<PermissionDto> PermissionGetDto(string keyValue)
    {
        return Repository.Set()
                         .AsNoTracking()
                         .Where(e => e.Id == keyValue)
                         .SelectMany(e => e.RolePermissions)
                         .Select(e => e.Permission)
                         .ProjectTo<PermissionDto>()
                         .ToList();
    }

    public async Task<List<PermissionDto>> PermissionGetDtoAsync(string keyValue)
    {
        return await Repository.Set()
                               .AsNoTracking()
                               .Where(e => e.Id == keyValue)
                               .SelectMany(e => e.RolePermissions)
                               .Select(e => e.Permission)
                               .ProjectTo<PermissionDto>()
                               .ToListAsync()
                               .ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the full permission tree below parentId and marks the nodes this role holds as
    /// Checked. This synchronous version matches PermissionGetTreeAsync.
    /// </summary>
    public List<Permission> PermissionGetTree(string keyValue, string parentId = "Root")
    {
        // Ordering by SortNumber before grouping keeps siblings in sort order, because a lookup
        // keeps the source order within each key.
        var permissionDtos = Repository.DbContext
                                       .Set<PermissionEntity>()
                                       .AsNoTracking()
                                       .ProjectTo<PermissionDto>()
                                       .OrderBy(e => e.SortNumber)
                                       .ToList();

        var checkedPermissionIds = Repository.DbContext
                                             .Set<RolePermissionEntity>()
                                             .AsNoTracking()
                                             .Where(e => e.RoleId == keyValue)
                                             .Select(e => e.PermissionId)
                                             .ToList();
        // The lookup and the hash set both use ordinal comparison, so ids must match case for
        // case.
        return GetTreeCheckedByParentId(permissionDtos.ToLookup(e => e.ParentId, StringComparer.Ordinal), parentId,
                                        checkedPermissionIds.ToHashSet(StringComparer.Ordinal));
    }

    /// <summary>
    /// Async form of PermissionGetTree with the same result shape.
    /// </summary>
    public async Task<List<Permission>> PermissionGetTreeAsync(string keyValue, string parentId = "Root")
    {
        var permissionDtos = await Repository.DbContext
                                             .Set<PermissionEntity>()
                                             .AsNoTracking()
                                             .ProjectTo<PermissionDto>()
                                             .OrderBy(e => e.SortNumber)
                                             .ToListAsync()
                                             .ConfigureAwait(false);

        var checkedPermissionIds = await Repository.DbContext
                                                   .Set<RolePermissionEntity>()
                                                   .AsNoTracking()
                                                   .Where(e => e.RoleId == keyValue)
                                                   .Select(e => e.PermissionId)
                                                   .ToListAsync()
                                                   .ConfigureAwait(false);
        return GetTreeCheckedByParentId(permissionDtos.ToLookup(e => e.ParentId, StringComparer.Ordinal), parentId,
                                        checkedPermissionIds.ToHashSet(StringComparer.Ordinal));
    }

    /// <summary>
    /// Recursively turns the lookup into Permission nodes, starting from the entries whose ParentId
    /// equals parentId. Asking a lookup for a missing key yields an empty sequence, so leaves end
    /// the recursion. Parent links are expected to form a tree, because no visited set is kept.
    /// Permissions whose parent chain never reaches the starting parentId are left out, for example
    /// C under a missing parent X.
    /// </summary>
    private static List<Permission> GetTreeCheckedByParentId
    (
        ILookup<string, PermissionDto> permissions,
        string parentId, HashSet<string> checkedIds
    )
    {
        return permissions[parentId]
               .Select(e =>
               {
                   // Children are built first, so the node can set IsParent from their count.
                   var children = GetTreeCheckedByParentId(permissions, e.Id, checkedIds);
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
                       Checked = checkedIds.Contains(e.Id),
                       IsParent = children.Count > 0,
                       Children = children.Count > 0
                           ? children
                           : new List<Permission>()
                   };
               })
               .ToList();
    }


    /// <summary>
    /// Replaces the role's permission grants with the given list in the same delete-then-add way as
    /// UserUpdateAsync. An empty list removes all grants.
    /// </summary>
    public async Task<int> PermissionUpdateAsync(string keyValue, List<string> permissionIds)
    {
        var keySet = NormalizeKeys(permissionIds);
        return await Repository.CommitOrRollbackAsync(async () =>
        {
            await Repository.GetRepository<RolePermissionEntity>().ExecuteDeleteAsync(e => e.RoleId == keyValue)
                            .ConfigureAwait(false);
            if (keySet.Length > 0)
            {
                await Repository.DbContext
                                .Set<RolePermissionEntity>()
                                .AddRangeAsync(keySet.Select(e => new RolePermissionEntity { RoleId = keyValue, PermissionId = e }))
                                .ConfigureAwait(false);
            }
        }).ConfigureAwait(false);
    }
}
