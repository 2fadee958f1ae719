/*
 * Serves permission records on top of AuditService and holds the helpers its partial parts share.
 * One query reads whether a user is a system user. Another builds a deferred, untracked query of
 * the permissions a user gets through their roles.
 */
using System.Linq;
using System.Threading.Tasks;
using Common.EntityFramework.Services.Interfaces;
using Common.Frame.Contexts;
using Common.Frame.Dtos.Account;
using Common.Frame.Entities.Account;
using Common.Frame.Services.Account.Interfaces;
using Common.Service.Service;
using FluentValidation;
using Microsoft.EntityFrameworkCore;

namespace Common.Frame.Services.Account
{
    /// <summary>
    /// 权限服务
    /// </summary>
    public partial class PermissionService : AuditService<FrameContext, PermissionEntity, PermissionDto>, IPermissionService
    {
        /// <inheritdoc />
        public PermissionService(IRepository<FrameContext, PermissionEntity> repository, IValidator<PermissionDto> validator) : base(repository, validator)
        {

        }

        /// <summary>
        /// 判断是否是系统用户
        /// </summary>
        private bool IsSystemUser(string userId)
        {
            // Reads only the IsSystem flag. When no user has this id, FirstOrDefault returns
            // false, so unknown users are treated as ordinary users.
            return Repository.DbContext
                .Set<UserEntity>()
                .AsNoTracking()
                .Where(u => u.Id == userId)
                .Select(u => u.IsSystem)
                .FirstOrDefault();
        }

        /// <summary>
        /// 判断是否是系统用户
        /// </summary>
        private Task<bool> IsSystemUserAsync(string userId)
        {
            return Repository.DbContext
                .Set<UserEntity>()
                .AsNoTracking()
                .Where(u => u.Id == userId)
                .Select(u => u.IsSystem)
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// 获取用户权限
        /// </summary>
        private IQueryable<PermissionEntity> UserPermissions(string userId)
        {
            // Stays an IQueryable so callers can add filters and run everything as one database
            // query. The user, each role and each permission must be enabled. No Distinct is
            // applied, so a permission granted by two roles appears twice.
            return Repository.DbContext
                .Set<UserEntity>()
                .AsNoTracking()
                .Where(u => u.IsEnable && u.Id == userId)
                .SelectMany(e => e.UserRoles)
                .Select(e => e.Role)
                .Where(e => e.IsEnable)
                .SelectMany(e => e.RolePermissions)
                .Select(e => e.Permission)
                .Where(e => e.IsEnable);
        }
    }
}
