/*
 * Transfer object for a permission entry with a required type and code, optional display and
 * target fields, and a parent held both as an id and as a nested PermissionDto, so permissions can
 * form a tree.
 */
using System;
using Common.Frame.Entities.Account;
using Common.Service.Dtos;

namespace Common.Frame.Dtos.Account
{
    /// <summary>
    /// Permission
    /// </summary>
    public class PermissionDto : AuditDto
    {

        
        public string? ParentId { get; set; }

        
        public required string Type { get; set; }

        
        public required string Code { get; set; }

        
        public string? Name { get; set; }

        
        public string? Icon { get; set; }

        
        public string? Method { get; set; }

        
        public string? Target { get; set; }

        
        public string? Address { get; set; }

        
        public PermissionDto? Parent { get; set; }

    }
}
