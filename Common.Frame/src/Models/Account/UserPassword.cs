namespace Common.Frame.Models.Account
{
    /// <summary>
    /// 用户_密码
    /// </summary>
    public class UserPassword
    {
        /// <summary>
        /// 密码
        /// </summary>
        public required string PasswordOld { get; set; }

        /// <summary>
        /// 密码
        /// </summary>
        public required string PasswordNew { get; set; }
    }
}
