namespace Common.Frame.Models.Account
{
    /// <summary>
    /// 认证
    /// </summary>
    public class UserAuth
    {
        /// <summary>
        /// 用户名
        /// </summary>
        public required string Username { get; set; }

        /// <summary>
        /// 密码
        /// </summary>
        public required string Password { get; set; }

        /// <summary>
        /// 验证码启用
        /// </summary>
        public bool CaptchaEnable { get; set; }

        /// <summary>
        /// 验证码的键
        /// </summary>
        public string? CaptchaKey { get; set; }

        /// <summary>
        /// 验证码的代码
        /// </summary>
        public string? CaptchaCode { get; set; }
    }
}
