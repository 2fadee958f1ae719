/*
 * Decides whether a user may reach a given target. A system user is checked against the whole
 * permission table, and anyone else only against the permissions granted through their roles.
 */
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Common.EntityFramework.Extensions;
using Common.Frame.Contexts;
using Common.Frame.Entities.Account;
using Common.Frame.Models.Account;
using Microsoft.EntityFrameworkCore;

namespace Common.Frame.Services.Account
{
    public partial class PermissionService
    {
        /// <inheritdoc />
        public async Task<bool> CheckTargetAsync(string userId, string target)
        {
            var isSystemUser = await IsSystemUserAsync(userId).ConfigureAwait(false);
            IQueryable<PermissionEntity> permissions;
            if (isSystemUser)
            {
                permissions = Repository.Set<FrameContext, PermissionEntity>().AsNoTracking();
            }
            else
            {
                permissions = UserPermissions(userId);
            }

            // Matches Target by exact equality inside the database query. An unknown user id
            // counts as non-system and has no granted permissions, so the result is false.
            return await permissions.AnyAsync(e => e.Target == target).ConfigureAwait(false);
        }
    }
}
