/*
 * Link record assigning one role to one user; both ids are required members.
 */
using Common.Frame.Entities.Account;
using Common.Service.Dtos;

namespace Common.Frame.Dtos.Account
{
    /// <summary>
    /// UserRole
    /// </summary>
    public class UserRoleDto : AuditDto
    {

        
        public required string UserId { get; set; }

        
        public required string RoleId { get; set; }

    }
}
