using System.Linq.Expressions;

namespace Common.Service.Service
{
    public partial class AuditService<Context, Entity, Dto>
    {
        /// <summary>
        /// Toggles the rows whose Id is in the list.
        /// </summary>
        private int SetEnable(List<string> keyValues, bool isEnable) => SetEnable(InKeys(keyValues), isEnable);
        private Task<int> SetEnableAsync(List<string> keyValues, bool isEnable) => SetEnableAsync(InKeys(keyValues), isEnable);

        private static Expression<Func<Entity, bool>> InKeys(List<string> keyValues) => entity => keyValues.Contains(entity.Id);
    }
}
