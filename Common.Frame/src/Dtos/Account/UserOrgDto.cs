/*
 * Link record assigning one user to one organisation; both ids are required members.
 */
using Common.Frame.Entities.Account;
using Common.Service.Dtos;

namespace Common.Frame.Dtos.Account
{
    /// <summary>
    /// UserOrg
    /// </summary>
    public class UserOrgDto : AuditDto
    {

        
        public required string UserId { get; set; }

        
        public required string OrgId { get; set; }

    }
}
