using Common.Frame.Dtos.Account;

namespace Common.Frame.Models.Account
{
    /// <summary>
    /// 机构
    /// </summary>
    public class Org
    {
        /// <summary>
        /// 数据
        /// </summary>
        public OrgDto? Data { get; set; }

        /// <summary>
        /// 唯一标识
        /// </summary>
        public required string Id { get; set; }

        /// <summary>
        /// 代码
        /// </summary>
        public required string Code { get; set; }

        /// <summary>
        /// 名称
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// 启用
        /// </summary>
        public bool Enable { get; set; }

        /// <summary>
        /// 打开
        /// </summary>
        public bool Open { get; set; }

        /// <summary>
        /// 选中
        /// </summary>
        public bool Checked { get; set; }

        /// <summary>
        /// 是否有子节点
        /// </summary>
        public bool IsParent { get; set; }

        /// <summary>
        /// 子节点
        /// </summary>
        public List<Org> Children { get; set; } = [];
    }
}
