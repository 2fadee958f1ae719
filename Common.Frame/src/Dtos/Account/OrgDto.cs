/*
 * Transfer object for an organisation node: a required code, an optional name, and a parent link
 * held both as an id and as a nested object.
 */
using Common.Frame.Entities.Account;
using Common.Service.Dtos;

namespace Common.Frame.Dtos.Account
{
    /// <summary>
    /// Org
    /// </summary>
    public class OrgDto : AuditDto
    {

        
        public string? ParentId { get; set; }

        
        public required string Code { get; set; }

        
        public string? Name { get; set; }

        
        public OrgDto? Parent { get; set; }

    }
}
