/*
 * FluentValidation rule sets for role-permission links: Add and Update each require both RoleId
 * and PermissionId to be non-null. NotNull accepts an empty string, and whether the ids point to
 * existing records is not checked here.
 */
using Common.Frame.Dtos.Account;
using Common.Service.Dtos.Validators;
using FluentValidation;

namespace Common.Frame.Dtos.Account.Validators
{
    /// <summary>
    /// AccountRolePermissionValidator
    /// </summary>
    public class RolePermissionDtoValidator : AuditDtoValidator<RolePermissionDto>
    {
        /// <summary>
        /// RolePermissionDtoValidator
        /// </summary>
        public RolePermissionDtoValidator()
        {

            RuleSet("Add", () =>
            {

                
                RuleFor(x => x.RoleId).NotNull();

                
                RuleFor(x => x.PermissionId).NotNull();
            });

            RuleSet("Update", () =>
            {

                
                RuleFor(x => x.RoleId).NotNull();

                
                RuleFor(x => x.PermissionId).NotNull();
            });

        }

    }
}
