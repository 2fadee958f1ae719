namespace Common.Frame.Consts.Frame
{
    /// <summary>
    /// FeatureNoticeConst
    /// </summary>
    public class NoticeConst
    {
        /// <summary>
        /// Type
        /// </summary>
        public class Type
        {
            /// <summary>
            /// 公告
            /// </summary>
            public const string Default = "Default";
        }

        /// <summary>
        /// Level
        /// </summary>
        public class Level
        {
            /// <summary>
            /// 高
            /// </summary>
            public const string High = "High";
            /// <summary>
            /// 中
            /// </summary>
            public const string Medium = "Medium";
            /// <summary>
            /// 低
            /// </summary>
            public const string Low = "Low";
        }

        /// <summary>
        /// Target
        /// </summary>
        public class Target
        {
            /// <summary>
            /// 所有人
            /// </summary>
            public const string All = "All";
            /// <summary>
            /// 部分人
            /// </summary>
            public const string Range = "Range";
        }

        /// <summary>
        /// State
        /// </summary>
        public class State
        {
            /// <summary>
            /// 正在编写
            /// </summary>
            public const string Created = "Created";
            /// <summary>
            /// 已经发布
            /// </summary>
            public const string Published = "Published";
            /// <summary>
            /// 已经撤回
            /// </summary>
            public const string Revoked = "Revoked";
        }

    }
}
