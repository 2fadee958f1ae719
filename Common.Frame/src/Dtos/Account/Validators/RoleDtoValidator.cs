/*
 * FluentValidation rule sets for role DTOs: Add and Update both require Code and Name. There is no
 * Delete rule set, so no role id is protected from deletion here.
 */
using Common.Frame.Dtos.Account;
using Common.Service.Dtos.Validators;
using FluentValidation;

namespace Common.Frame.Dtos.Account.Validators
{
    /// <summary>
    /// AccountRoleValidator
    /// </summary>
    public class RoleDtoValidator : AuditDtoValidator<RoleDto>
    {
        /// <summary>
        /// RoleDtoValidator
        /// </summary>
        public RoleDtoValidator()
        {

            RuleSet("Add", () =>
            {

                
                RuleFor(x => x.Code).NotNull();

                
                RuleFor(x => x.Name).NotNull();
            });

            RuleSet("Update", () =>
            {

                
                RuleFor(x => x.Code).NotNull();

                
                RuleFor(x => x.Name).NotNull();
            });

        }

    }
}
