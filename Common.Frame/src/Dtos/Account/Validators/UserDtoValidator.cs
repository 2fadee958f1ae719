/*
 * FluentValidation rule sets for user DTOs. Add requires Username and Password; Add and Update
 * check phone length and e-mail format; Delete refuses the record whose Id is Admin.
 */
using Common.Frame.Dtos.Account;
using Common.Service.Dtos.Validators;
using FluentValidation;

namespace Common.Frame.Dtos.Account.Validators
{
    /// <summary>
    /// AccountUserValidator
    /// </summary>
    public class UserDtoValidator : AuditDtoValidator<UserDto>
    {
        /// <summary>
        /// UserDtoValidator
        /// </summary>
        public UserDtoValidator()
        {

            RuleSet("Add", () =>
            {

                
                RuleFor(x => x.Username).NotNull();

                
                RuleFor(x => x.Password).NotNull();

                // Length(11) means exactly 11 characters; a null Phone passes, since the length
                // rule skips null values.
                RuleFor(x => x.Phone).Length(11);

                // A null Mail passes; this mode only checks for an @ that is neither the first nor
                // the last character.
                RuleFor(x => x.Mail).EmailAddress(FluentValidation.Validators.EmailValidationMode.AspNetCoreCompatible);
            });

            RuleSet("Update", () =>
            {

                RuleFor(x => x.Phone).Length(11);

                RuleFor(x => x.Mail).EmailAddress(FluentValidation.Validators.EmailValidationMode.AspNetCoreCompatible);
            });

            RuleSet("Delete", () =>
            {

                RuleFor(x => x.Id).NotEqual("Admin").WithMessage("内置用户 [ Admin ] 无法删除");
            });

        }

    }
}
