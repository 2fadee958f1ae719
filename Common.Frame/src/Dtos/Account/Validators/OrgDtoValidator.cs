/*
 * FluentValidation rules for organisation DTOs, grouped into Add, Update and Delete rule sets that
 * run only when a caller validates with that rule set name. Add and Update require Code and Name;
 * Update and Delete also reject the record whose Id is Root.
 */
using Common.Frame.Dtos.Account;
using Common.Service.Dtos.Validators;
using FluentValidation;

namespace Common.Frame.Dtos.Account.Validators
{
    /// <summary>
    /// AccountOrgValidator
    /// </summary>
    public class OrgDtoValidator : AuditDtoValidator<OrgDto>
    {
        /// <summary>
        /// OrgDtoValidator
        /// </summary>
        public OrgDtoValidator()
        {

            RuleSet("Add", () =>
            {

                
                RuleFor(x => x.Code).NotNull();

                
                RuleFor(x => x.Name).NotNull();
            });

            RuleSet("Update", () =>
            {

                RuleFor(x => x.Id).NotEqual("Root").WithMessage("内置组织 [ Root ] 无法修改");
                
                RuleFor(x => x.Code).NotNull();

                
                RuleFor(x => x.Name).NotNull();
            });

            RuleSet("Delete", () =>
            {

                // The comparison is an exact match on Root.
                RuleFor(x => x.Id).NotEqual("Root").WithMessage("内置组织 [ Root ] 无法删除");
            });

        }

    }
}
