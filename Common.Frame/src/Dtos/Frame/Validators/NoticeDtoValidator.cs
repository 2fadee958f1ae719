/*
 * FluentValidation rule sets for notice DTOs. Add and Update apply the same six non-null checks:
 * UserId, Title, Type, Level, Target and State. Values are not compared with the NoticeConst
 * names, so any non-null string, such as a lower-case high, is accepted.
 */
using System;
using Common.Frame.Dtos.Frame;
using Common.Service.Dtos.Validators;
using FluentValidation;

namespace Common.Frame.Dtos.Frame.Validators
{
    /// <summary>
    /// FeatureNoticeValidator
    /// </summary>
    public class NoticeDtoValidator : AuditDtoValidator<NoticeDto>
    {
        /// <summary>
        /// NoticeDtoValidator
        /// </summary>
        public NoticeDtoValidator()
        {

            RuleSet("Add", () =>
            {

                
                RuleFor(x => x.UserId).NotNull();

                
                RuleFor(x => x.Title).NotNull();

                
                RuleFor(x => x.Type).NotNull();

                
                RuleFor(x => x.Level).NotNull();

                
                RuleFor(x => x.Target).NotNull();

                
                // State is required on Add as well, so a new notice must arrive with a state
                // already set, for example NoticeConst.State.Created.
                RuleFor(x => x.State).NotNull();
            });

            RuleSet("Update", () =>
            {

                
                RuleFor(x => x.UserId).NotNull();

                
                RuleFor(x => x.Title).NotNull();

                
                RuleFor(x => x.Type).NotNull();

                
                RuleFor(x => x.Level).NotNull();

                
                RuleFor(x => x.Target).NotNull();

                
                RuleFor(x => x.State).NotNull();
            });

        }

    }
}
