/*
 * FluentValidation rule sets for user-notice links: Add and Update each require non-null UserId
 * and NoticeId, with no check that either id exists. No Delete rule set is defined, so deletion is
 * not validated here.
 */
using Common.Frame.Dtos.Frame;
using Common.Service.Dtos.Validators;
using FluentValidation;

namespace Common.Frame.Dtos.Frame.Validators
{
    /// <summary>
    /// FeatureUserNoticeValidator
    /// </summary>
    public class UserNoticeDtoValidator : AuditDtoValidator<UserNoticeDto>
    {
        /// <summary>
        /// UserNoticeDtoValidator
        /// </summary>
        public UserNoticeDtoValidator()
        {

            RuleSet("Add", () =>
            {

                
                RuleFor(x => x.UserId).NotNull();

                
                RuleFor(x => x.NoticeId).NotNull();
            });

            RuleSet("Update", () =>
            {

                
                RuleFor(x => x.UserId).NotNull();

                
                RuleFor(x => x.NoticeId).NotNull();
            });

        }

    }
}
