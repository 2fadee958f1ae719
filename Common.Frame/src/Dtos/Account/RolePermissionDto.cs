/*
 * Link record between one role and one permission; both ids are required members set at creation.
 */
using Common.Frame.Entities.Account;
using Common.Service.Dtos;

namespace Common.Frame.Dtos.Account
{
    /// <summary>
    /// RolePermission
    /// </summary>
    public class RolePermissionDto : AuditDto
    {

        
        public required string RoleId { get; set; }

        
        public required string PermissionId { get; set; }

    }
}
