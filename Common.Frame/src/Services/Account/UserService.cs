/*
 * Adds user-specific queries and updates to the generic audited service for user rows. Paging
 * lists users filtered by organisation membership or by enabled state. Username lookups and
 * existence checks compare case-insensitively by upper-casing both the argument and the stored
 * name. Password changes go through the inherited UpdateAsync with a key predicate. Login
 * identities and claims are built from a UserDto.
 */
using Common.AspNetCore.Helpers;
using Common.AspNetCore.Models;
using Common.EntityFramework.Extensions;
using Common.EntityFramework.Services.Interfaces;
using Common.Frame.Contexts;
using Common.Frame.Dtos.Account;
using Common.Frame.Entities.Account;
using Common.Frame.Services.Account.Interfaces;
using Common.Mapping;
using Common.NETCore.Extensions;
using Common.Service.Pager;
using Common.Service.Pager.Models;
using Common.Service.Service;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;

namespace Common.Frame.Services.Account
{
    /// <summary>
    /// 系统_用户 服务实现类
    /// </summary>
    /// <param name="repository"></param>
    /// <param name="validator"></param>
    public class UserService(IRepository<FrameContext, UserEntity> repository, IValidator<UserDto> validator)
        : AuditService<FrameContext, UserEntity, UserDto>(repository, validator), IUserService
    {
        /// <inheritdoc />
        public async Task<IPage<UserDto>> ToPageAsync(string orgId, Page page)
        {
            // The organisation filter applies only when orgId is non-blank and not "Root", so
            // passing "Root" or an empty string pages over every user; otherwise a user is kept if
            // any of their organisation links has that OrgId.
            return await Repository.Set<UserEntity>()
                .AsNoTracking()
                .WhereIf(e => e.UserOrgs.Any(e1 => e1.OrgId == orgId), !string.IsNullOrWhiteSpace(orgId) && orgId != "Root")
                .ProjectTo<UserDto>()
                .ToPageAsync(page)
                .ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task<IPage<UserDto>> SelectGetPageAsync(Page page)
        {
            // Only users with IsEnable set appear here, unlike ToPageAsync, which also lists
            // disabled users.
            return await Repository.Set<UserEntity>()
                .AsNoTracking()
                .Where(e => e.IsEnable)
                .ProjectTo<UserDto>()
                .ToPageAsync(page)
                                .ConfigureAwait(false);
        }

        /// <inheritdoc />
        public UserDto GetEntityByUsername(string username)
        {
            // The argument is upper-cased here and the column inside the predicate, so "admin"
            // finds a stored "Admin"; a null username throws before any query runs.
            string normalizedUsername = username.ToUpperInvariant();
            return FirstOrDefault(e => e.Username.ToUpper() == normalizedUsername);
        }

        /// <inheritdoc />
        public async Task<UserDto> GetEntityByUsernameAsync(string username)
        {
            string normalizedUsername = username.ToUpperInvariant();
            return await FirstOrDefaultAsync(e => e.Username.ToUpper() == normalizedUsername).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public bool ExistUsername(string username)
        {
            string normalizedUsername = username.ToUpperInvariant();
            return Any(e => e.Username.ToUpper() == normalizedUsername);
        }

        /// <inheritdoc />
        public async Task<bool> ExistUsernameAsync(string username)
        {
            string normalizedUsername = username.ToUpperInvariant();
            return await AnyAsync(e => e.Username.ToUpper() == normalizedUsername).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task<int> PasswordAsync(string keyValue, string password)
        {
            // Sets Password to exactly the given string for the row whose Id equals keyValue and
            // returns the count UpdateAsync reports.
            return await UpdateAsync(e => e.Id == keyValue, (e => e.Password, password)).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task<int> PasswordAsync(List<string> keyValues, string password)
        {
            // Same update for every Id in keyValues; an empty list matches no rows.
            return await UpdateAsync(e => keyValues.Contains(e.Id), (e => e.Password, password)).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public UserIdentity ToUserIdentity(UserDto userDto)
        {
            // Time is the local clock when this method runs, formatted as "yyyy/MM/dd HH:mm:ss"
            // (for example "2024/01/05 09:30:00"), not a value stored on the user.
            return new UserIdentity()
            {
                Id = userDto.Id,
                Username = userDto.Username,
                Name = userDto.Name,
                IsSystem = userDto.IsSystem,
                Time = DateTime.Now.ToDateTimeString("yyyy/MM/dd HH:mm:ss")
            };
        }

        /// <inheritdoc />
        public List<Claim> ToClaims(UserDto userDto)
        {
            // The claims come from a freshly built identity, so their time reflects this call.
            return IdentityHelper.ToClaims(ToUserIdentity(userDto));
        }
    }
}
