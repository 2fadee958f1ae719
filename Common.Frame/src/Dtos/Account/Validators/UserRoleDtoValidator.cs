/*
 * FluentValidation rule sets for user-role links: Add and Update each require non-null UserId and
 * RoleId. There is no Delete rule set, and NotNull lets empty strings through.
 */
using Common.Frame.Dtos.Account;
using Common.Service.Dtos.Validators;
using FluentValidation;

namespace Common.Frame.Dtos.Account.Validators
{
    /// <summary>
    /// AccountUserRoleValidator
    /// </summary>
    public class UserRoleDtoValidator : AuditDtoValidator<UserRoleDto>
    {
        /// <summary>
        /// UserRoleDtoValidator
        /// </summary>
        public UserRoleDtoValidator()
        {

            RuleSet("Add", () =>
            {

                
                RuleFor(x => x.UserId).NotNull();

                
                RuleFor(x => x.RoleId).NotNull();
            });

            RuleSet("Update", () =>
            {

                
                RuleFor(x => x.UserId).NotNull();

                
                RuleFor(x => x.RoleId).NotNull();
            });

        }

    }
}
