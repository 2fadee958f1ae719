/*
 * FluentValidation rule sets for user-organisation links: Add and Update each require non-null
 * UserId and OrgId. There is no Delete rule set, and NotNull lets empty strings through.
 */
using Common.Frame.Dtos.Account;
using Common.Service.Dtos.Validators;
using FluentValidation;

namespace Common.Frame.Dtos.Account.Validators
{
    /// <summary>
    /// AccountUserOrgValidator
    /// </summary>
    public class UserOrgDtoValidator : AuditDtoValidator<UserOrgDto>
    {
        /// <summary>
        /// UserOrgDtoValidator
        /// </summary>
        public UserOrgDtoValidator()
        {

            RuleSet("Add", () =>
            {

                
                RuleFor(x => x.UserId).NotNull();

                
                RuleFor(x => x.OrgId).NotNull();
            });

            RuleSet("Update", () =>
            {

                
                RuleFor(x => x.UserId).NotNull();

                
                RuleFor(x => x.OrgId).NotNull();
            });

        }

    }
}
