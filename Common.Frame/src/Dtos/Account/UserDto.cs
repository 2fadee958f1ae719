/*
 * Transfer object for a user account with profile fields, online and system flags, and the roles
 * and organisations the user belongs to. AvatarSrc reads an image from disk on every access and
 * returns it as a base64 data URI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Common.Frame.Entities.Account;
using Common.Service.Dtos;

namespace Common.Frame.Dtos.Account
{
    /// <summary>
    /// User
    /// </summary>
    public class UserDto : AuditDto
    {

        
        public required string Username { get; set; }

        
        public string? Password { get; set; }

        
        public string? Name { get; set; }

        
        public string? Nick { get; set; }

        
        public string? Gender { get; set; }

        
        public DateTime? Birthday { get; set; }

        
        public string? Phone { get; set; }

        
        public string? Mail { get; set; }

        
        public string? Avatar { get; set; }

        
        public bool IsOnline { get; set; }

        
        public bool IsSystem { get; set; }

        /// <summary>
        /// 头像地址
        /// </summary>
        public string? AvatarSrc
        {
            get
            {
                // Resolved against the process working directory, so the result depends on where
                // the host was started.
                var baseDir = Path.GetFullPath("wwwroot/img/avatar/");
                var path = Path.GetFullPath(Path.Combine(baseDir, this.Avatar ?? string.Empty));
                // The combined path is normalised before the prefix check, so an Avatar like ../x
                // that leaves the avatar folder, or a missing file, falls back to the default
                // image. A null Avatar yields the folder itself, which File.Exists rejects.
                if (path.StartsWith(baseDir, StringComparison.Ordinal) == false || File.Exists(path) == false)
                {
                    path = $"wwwroot/img/avatar/boy-5.png";
                }
                // Null is returned when even the default image is absent.
                if (File.Exists(path) == false)
                {
                    return null;
                }
                var bytes = File.ReadAllBytes(path);
                var base64 = "data:image/png;base64," + Convert.ToBase64String(bytes);

                return base64;
            }
        }

        /// <summary>
        /// 角色
        /// </summary>
        public List<RoleDto> Roles { get; set; } = new List<RoleDto>();

        /// <summary>
        /// 组织
        /// </summary>
        public List<OrgDto> Orgs { get; set; } = new List<OrgDto>();

    }
}
