/*
 * Transfer object for a role, identified by a required code and carrying an optional display name.
 */
using Common.Frame.Entities.Account;
using Common.Service.Dtos;

namespace Common.Frame.Dtos.Account
{
    /// <summary>
    /// Role
    /// </summary>
    public class RoleDto : AuditDto
    {

        
        public required string Code { get; set; }

        
        public string? Name { get; set; }

    }
}
