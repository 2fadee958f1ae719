/*
 * FluentValidation rule sets for permission DTOs: Add and Update require Type and Code, and Update
 * and Delete refuse any record whose Id is Root. Name, icon, method, target and address have no
 * rules here.
 */
using System;
using Common.Frame.Dtos.Account;
using Common.Service.Dtos.Validators;
using FluentValidation;

namespace Common.Frame.Dtos.Account.Validators
{
    /// <summary>
    /// AccountPermissionValidator
    /// </summary>
    public class PermissionDtoValidator : AuditDtoValidator<PermissionDto>
    {
        /// <summary>
        /// PermissionDtoValidator
        /// </summary>
        public PermissionDtoValidator()
        {

            RuleSet("Add", () =>
            {

                
                RuleFor(x => x.Type).NotNull();

                
                RuleFor(x => x.Code).NotNull();
            });

            RuleSet("Update", () =>
            {

                // All rules in the set run, so an update of Root with a null Code reports both
                // errors.
                RuleFor(x => x.Id).NotEqual("Root").WithMessage("内置权限 [ Root ] 无法修改");

                RuleFor(x => x.Type).NotNull();

                
                RuleFor(x => x.Code).NotNull();
            });

            RuleSet("Delete", () =>
            {

                RuleFor(x => x.Id).NotEqual("Root").WithMessage("内置权限 [ Root ] 无法删除");
            });

        }

    }
}
