/*
 * Tests the account services (users, roles, orgs and permissions) against the shared "Frame"
 * fixture. In that fixture's data, Root has Default beneath it, Admin is the system user, and the
 * permission tree starts at Account, Frame and Trace. Tests in one xUnit collection do not run in
 * parallel. Helpers look up seeded ids by code, and some writes go through Fresh<T>(fixture)
 * instead of Get<T>(). The tests check membership counts, tree shapes, case-insensitive lookups,
 * role-based access and the validators that protect built-in rows.
 */
using System.Security.Claims;
using Common.Frame.Dtos.Account;
using Common.Frame.Services.Account.Interfaces;
using Common.Service.Pager.Models;
using FluentValidation;
using Xunit;

namespace Common.Tests.Frame;

[Collection("Frame")]
public class AccountTests(FrameFixture fixture) : FrameTestBase(fixture)
{
    /// <summary>
    /// A page size of 100 returns every row of these small data sets on one page.
    /// </summary>
    private static readonly Page All = new() { Size = 100 };

    /// <summary>
    /// Both helpers throw NullReferenceException if no row has the given code.
    /// </summary>
    private string OrgId(string code) => Get<IOrgService>().FirstOrDefault(e => e.Code == code)!.Id;

    private List<string> PermissionIds(params string[] codes) => [.. codes.Select(code => Get<IPermissionService>().FirstOrDefault(e => e.Code == code)!.Id)];

    /// <summary>
    /// Id and username are the same string, so later lookups can use either.
    /// </summary>
    private void AddUser(string id, bool enabled = true) =>
        Get<IUserService>().Add(new UserDto { Id = id, Username = id, Password = "p", IsEnable = enabled });

    [Fact]
    public async Task UserService_pages_finds_and_sets_passwords()
    {
        var users = Get<IUserService>();
        AddUser("u2", enabled: false);
        // Default holds only Admin. Paging by "Root" counts both users, while SelectGetPageAsync
        // is expected to leave out u2, which was added disabled.
        Assert.Equal(["Admin"], (await users.ToPageAsync(OrgId("Default"), All)).Data.Select(e => e.Id));
        Assert.Equal(2, (await users.ToPageAsync("Root", All)).TotalCount);
        Assert.Equal(["Admin"], (await users.SelectGetPageAsync(All)).Data.Select(e => e.Id));

        // Lookups and existence checks by username ignore case.
        Assert.Equal("Admin", users.GetEntityByUsername("aDmIn").Id);
        Assert.Equal("u2", (await users.GetEntityByUsernameAsync("U2")).Id);
        Assert.True(users.ExistUsername("ADMIN"));
        Assert.False(await users.ExistUsernameAsync("nobody"));

        // The return value is the number of users whose password was set. The read-back shows the
        // new password stored as given.
        Assert.Equal(1, await users.PasswordAsync("Admin", "x"));
        Assert.Equal(2, await Fresh<IUserService>(fixture).PasswordAsync(["Admin", "u2"], "y"));
        Assert.Equal("y", Fresh<IUserService>(fixture).FirstOrDefault("u2")!.Password);

        // The claims carry the user id as both NameIdentifier and Name.
        var claims = users.ToClaims(users.FirstOrDefault("Admin")!);
        Assert.Contains(claims, e => e.Type == ClaimTypes.NameIdentifier && e.Value == "Admin");
        Assert.Contains(claims, e => e.Type == ClaimTypes.Name && e.Value == "Admin");
        Assert.True(users.ToUserIdentity(users.FirstOrDefault("Admin")!).IsSystem);
    }

    [Fact]
    public async Task RoleService_manages_members_and_permissions()
    {
        var roles = Get<IRoleService>();
        AddUser("u2");
        roles.Add(new RoleDto { Id = "r1", Code = "r1", Name = "R1" });
        // A duplicated id is added once, and the second call adds only Admin because u2 is already
        // a member, so 1 each time.
        Assert.Equal(1, await roles.UserAddAsync("r1", ["u2", "u2"]));
        Assert.Equal(1, await Fresh<IRoleService>(fixture).UserAddAsync("r1", ["u2", "Admin"]));
        Assert.Equal(2, (await roles.UserGetPageAsync("r1", All)).TotalCount);
        await Fresh<IRoleService>(fixture).UserDeleteAsync("r1", ["Admin"]);
        Assert.Equal(["u2"], (await roles.UserGetPageAsync("r1", All)).Data.Select(e => e.Id));
        // UserUpdateAsync replaces the member list, so an empty list removes every member.
        await Fresh<IRoleService>(fixture).UserUpdateAsync("r1", []);
        Assert.Equal(0, (await roles.UserGetPageAsync("r1", All)).TotalCount);

        // Returns 2 for the two permissions set on the role. The codes are sorted before comparing
        // because the stored order is not relied on.
        Assert.Equal(2, await Fresh<IRoleService>(fixture).PermissionUpdateAsync("r1", PermissionIds("Account", "AccountUser")));
        Assert.Equal(["Account", "AccountUser"], roles.PermissionGetDto("r1").Select(e => e.Code).Order());
        // The tree marks as Checked only the nodes that the role was granted: Account and
        // AccountUser, but not Frame or AccountRole.
        var tree = await roles.PermissionGetTreeAsync("r1");
        var account = Assert.Single(tree, e => e.Code == "Account");
        Assert.True(account.Checked);
        Assert.False(Assert.Single(tree, e => e.Code == "Frame").Checked);
        Assert.True(Assert.Single(account.Children, e => e.Code == "AccountUser").Checked);
        Assert.False(Assert.Single(account.Children, e => e.Code == "AccountRole").Checked);
    }

    [Fact]
    public async Task OrgService_builds_trees_and_manages_members()
    {
        var orgs = Get<IOrgService>();
        var defaultId = OrgId("Default");
        orgs.Add(new OrgDto { Id = "D1", Code = "D1", Name = "D1", ParentId = defaultId });
        Assert.Equal("Root", orgs.FirstOrDefault(defaultId)!.Parent!.Code);
        // The tree starts below Root with Default as its single node. IsParent is true because D1
        // was just placed under it.
        var tree = await orgs.GetTreeAsync();
        var defaultOrg = Assert.Single(tree);
        Assert.Equal(("Default", true), (defaultOrg.Code, defaultOrg.IsParent));
        Assert.Equal("D1", Assert.Single(defaultOrg.Children).Code);
        // Descendants come first and the given id last: D1, then Default, then Root.
        Assert.Equal(["D1", defaultId, "Root"], orgs.GetChildrenIds(["Root"]));

        AddUser("u2");
        Assert.Equal(1, await orgs.UserAddAsync("D1", ["u2"]));
        // Adding a member who is already in the org adds nothing and returns 0.
        Assert.Equal(0, await Fresh<IOrgService>(fixture).UserAddAsync("D1", ["u2"]));
        Assert.Equal(["u2"], (await orgs.UserGetPageAsync("D1", All)).Data.Select(e => e.Id));
        // UserUpdateAsync swaps u2 for Admin, and UserDeleteAsync then empties the org.
        await Fresh<IOrgService>(fixture).UserUpdateAsync("D1", ["Admin"]);
        Assert.Equal(["Admin"], (await orgs.UserGetPageAsync("D1", All)).Data.Select(e => e.Id));
        await Fresh<IOrgService>(fixture).UserDeleteAsync("D1", ["Admin"]);
        Assert.Equal(0, (await orgs.UserGetPageAsync("D1", All)).TotalCount);
    }

    [Fact]
    public async Task PermissionService_follows_system_users_and_enabled_roles()
    {
        var permissions = Get<IPermissionService>();
        var total = permissions.ToList(e => true).Count;
        // The system user Admin receives every permission, and the tree's top level lists Account,
        // Frame and Trace in that order.
        Assert.Equal(total, permissions.GetListByUserId("Admin").Count);
        Assert.Equal(["Account", "Frame", "Trace"], (await permissions.GetTreeByUserIdAsync("Admin")).Select(e => e.Code));
        var children = permissions.GetChildrenIds(PermissionIds("Account")).Select(id => permissions.FirstOrDefault(id)!.Code).ToList();
        // As for orgs, the requested id comes last; its four children may come back in any order.
        Assert.Equal("Account", children[^1]);
        Assert.Equal(["AccountOrg", "AccountPermission", "AccountRole", "AccountUser"], children[..^1].Order());

        AddUser("u2");
        var roles = Fresh<IRoleService>(fixture);
        roles.Add(new RoleDto { Id = "r1", Code = "r1", Name = "R1" });
        await roles.UserAddAsync("r1", ["u2"]);
        await Fresh<IRoleService>(fixture).PermissionUpdateAsync("r1", PermissionIds("Account", "AccountUser"));
        // u2 gets exactly the role's two permissions, and the URL "/Account/User/Index" resolves
        // to AccountUser. Admin passes the "/Frame" check that u2 fails.
        Assert.Equal(["Account", "AccountUser"], (await permissions.GetListByUserIdAsync("u2")).Select(e => e.Code).Order());
        Assert.Equal("AccountUser", Assert.Single(Assert.Single(permissions.GetTreeByUserId("u2")).Children).Code);
        Assert.Equal("AccountUser", Assert.Single(await permissions.GetTargetAsync("u2", "/Account/User/Index")).Code);
        Assert.True(await permissions.CheckTargetAsync("u2", "/Account/User/Index"));
        Assert.False(await permissions.CheckTargetAsync("u2", "/Frame"));
        Assert.True(await permissions.CheckTargetAsync("Admin", "/Frame"));

        // Disabling the role takes away all of u2's permissions, because u2 has none except
        // through r1.
        Fresh<IRoleService>(fixture).Disable("r1");
        Assert.Empty(await permissions.GetListByUserIdAsync("u2"));
        Assert.False(await permissions.CheckTargetAsync("u2", "/Account/User/Index"));
    }

    [Fact]
    public void Validators_guard_built_in_rows_and_user_fields()
    {
        var orgs = Get<IOrgService>();
        var root = orgs.FirstOrDefault("Root")!;
        // The built-in Root org and Root permission cannot be updated or deleted, and the org's
        // message names Root.
        Assert.Contains("Root", Assert.Throws<ValidationException>(() => orgs.Update(root)).Message);
        Assert.Throws<ValidationException>(() => orgs.Delete(root));
        var permissions = Get<IPermissionService>();
        Assert.Throws<ValidationException>(() => permissions.Update(permissions.FirstOrDefault("Root")));
        Assert.Throws<ValidationException>(() => permissions.Delete("Root"));
        var users = Get<IUserService>();
        Assert.Contains("Admin", Assert.Throws<ValidationException>(() => users.Delete("Admin")).Message);
        // The user validators refuse "123" as a phone number and "not-mail" as a mail address, and
        // a user with no password. The last user passes all checks and is added.
        Assert.Throws<ValidationException>(() => users.Add(new UserDto { Username = "p", Password = "p", Phone = "123" }));
        Assert.Throws<ValidationException>(() => users.Add(new UserDto { Username = "m", Password = "p", Mail = "not-mail" }));
        Assert.Throws<ValidationException>(() => users.Add(new UserDto { Username = "n" }));
        Assert.Equal(1, users.Add(new UserDto { Username = "ok", Password = "p", Phone = "13800000000", Mail = "ok@mail.com" }));
    }

    [Fact]
    public void AvatarSrc_reads_the_avatar_folder_of_the_working_folder()
    {
        // GetFullPath resolves against the current directory, so the avatar folder is looked up
        // under the working folder.
        var folder = Path.GetFullPath("wwwroot/img/avatar/");
        Directory.CreateDirectory(folder);
        try
        {
            // Before any file exists, even the default avatar is missing, and AvatarSrc is null.
            Assert.Null(new UserDto { Username = "a", Avatar = "me.png" }.AvatarSrc);
            File.WriteAllBytes(Path.Combine(folder, "boy-5.png"), [1]);
            File.WriteAllBytes(Path.Combine(folder, "me.png"), [2]);
            File.WriteAllBytes(Path.GetFullPath("wwwroot/img/outside.png"), [3]);
            Assert.Equal("data:image/png;base64,Ag==", new UserDto { Username = "a", Avatar = "me.png" }.AvatarSrc);
            // A missing file, or a path that leaves the avatar folder, falls back to boy-5.png
            // (byte 1). outside.png (byte 3) is never read.
            Assert.Equal("data:image/png;base64,AQ==", new UserDto { Username = "a", Avatar = "missing.png" }.AvatarSrc);
            Assert.Equal("data:image/png;base64,AQ==", new UserDto { Username = "a", Avatar = "../outside.png" }.AvatarSrc);
        }
        finally
        {
            // Removes the whole wwwroot tree so no files are left in the working folder.
            Directory.Delete(Path.GetFullPath("wwwroot"), true);
        }
    }
}
