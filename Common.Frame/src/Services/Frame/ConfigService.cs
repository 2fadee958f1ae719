/*
 * Saves an object of type T as a set of configuration rows and looks single rows up by key,
 * ignoring case. SetValuesAsync gets the keys and fresh entities from ConfigValues<T>. Inside one
 * Serializable transaction it reads the stored rows for those keys, carries over their identity
 * and creation metadata, and bulk upserts the result. SetValues blocks on SetValuesAsync. Every
 * read and write goes through Repository's context, so a transaction the caller already opened on
 * that context is joined rather than replaced.
 */
using Common.EntityFramework.Extensions;
using Common.EntityFramework.Services.Interfaces;
using Common.Frame.Contexts;
using Common.Frame.Dtos.Frame;
using Common.Frame.Entities.Frame;
using Common.Frame.Services.Frame.Interfaces;
using Common.Mapping;
using Common.Service.Service;
using EFCore.BulkExtensions;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Common.Frame.Services.Frame;

/// <summary>
/// 配置服务
/// </summary>
public class ConfigService : AuditService<FrameContext, ConfigEntity, ConfigDto>, IConfigService
{
    /// <summary>
    /// 实例化配置服务
    /// </summary>
    /// <param name="repository">存储库</param>
    /// <param name="validator">验证器</param>
    public ConfigService(IRepository<FrameContext, ConfigEntity> repository, IValidator<ConfigDto> validator) : base(repository, validator) { }

    /// <summary>
    /// 设置值
    /// </summary>
    /// <typeparam name="T">类型</typeparam>
    /// <param name="dto">数据传输对象</param>
    /// <returns>影响行数</returns>
    protected int SetValues<T>(T dto) where T : new() => SetValuesAsync(dto).GetAwaiter().GetResult();

    /// <summary>
    /// 异步设置值
    /// </summary>
    /// <typeparam name="T">类型</typeparam>
    /// <param name="dto">数据传输对象</param>
    /// <returns>异步任务</returns>
    protected async Task<int> SetValuesAsync<T>(T dto) where T : new()
    {
        FrameContext db = Repository.DbContext;
        // An outer transaction weaker than Serializable would not keep the rows read below locked
        // until the write, so it is refused rather than joined.
        if (db.Database.CurrentTransaction is not null && db.Database.CurrentTransaction.GetDbTransaction().IsolationLevel != System.Data.IsolationLevel.Serializable)
        {
            throw new InvalidOperationException("配置组保存要求 Serializable 事务；外层事务由调用方提交、回滚及重试。");
        }
        // A null here means the caller owns commit and rollback; the commit and dispose steps
        // below act only on a transaction started here.
        IDbContextTransaction? transaction = db.Database.CurrentTransaction is null
            ? await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, CancellationToken.None).ConfigureAwait(false)
            : null;
        try
        {
            // 配置组保存是 Key + UpdateAt 的原子全量替换：先锁定相关行，再以 Key 为幂等边界写入。
            IReadOnlyList<string> keys = ConfigValues<T>.Keys;
            // The read runs inside the Serializable transaction so the existing rows for these
            // keys stay locked until the write. Both the query and the dictionary ignore case, so
            // a differently cased incoming key still matches its stored row.
            string[] normalizedKeys = keys.Select(key => key.ToUpperInvariant()).ToArray();
            // Stored keys that differ only in case would collide under the case-insensitive
            // comparer, and ToDictionaryAsync throws on such a duplicate.
            Dictionary<string, ConfigEntity> previous = await db.Set<ConfigEntity>()
                .AsNoTracking()
                .Where(row => normalizedKeys.Contains(row.Key.ToUpper()))
                .ToDictionaryAsync(row => row.Key, StringComparer.OrdinalIgnoreCase)
                .ConfigureAwait(false);
            List<ConfigEntity> entities = ConfigValues<T>.ToEntities(dto);
            foreach (ConfigEntity entity in entities)
            {
                // Entities with no stored row keep the Id and metadata that ToEntities gave them
                // and are inserted.
                if (previous.TryGetValue(entity.Key, out ConfigEntity? old))
                {
                    // Id、创建信息和展示元数据不属于业务配置值；保留它们才能稳定 Upsert。
                    entity.Id = old.Id;
                    entity.CreateAt = old.CreateAt;
                    entity.CreateBy = old.CreateBy;
                    entity.SortNumber = old.SortNumber;
                    entity.Remark = old.Remark;
                    entity.Extend = old.Extend;
                    // UpdateAt must strictly increase on every overwrite: if the stored value is T
                    // and the new one is T or earlier, it becomes T plus 1 ms.
                    if (entity.UpdateAt <= old.UpdateAt) entity.UpdateAt = old.UpdateAt.AddMilliseconds(1);
                }
            }
            // With no entities the bulk call is skipped, but a transaction started here is still
            // committed and 0 is returned.
            if (entities.Count > 0) await db.BulkInsertOrUpdateAsync(entities).ConfigureAwait(false);
            if (transaction is not null) await transaction.CommitAsync().ConfigureAwait(false);
            return entities.Count;
        }
        finally
        {
            // Disposing a transaction that was never committed, as after an exception, rolls it
            // back.
            if (transaction is not null) await transaction.DisposeAsync();
        }
    }

    /// <summary>
    /// 根据键查询第一个或者默认值
    /// </summary>
    /// <param name="key">键</param>
    /// <returns>配置数据传输对象</returns>
    public ConfigDto? FirstOrDefaultByKey(string key)
    {
        // Both sides are upper-cased, so "db.host" matches a stored "DB.HOST"; the ToUpper in the
        // lambda runs in the database query.
        string normalizedKey = key.ToUpperInvariant();
        return Repository.Set().AsNoTracking().FirstOrDefault(e => e.Key.ToUpper() == normalizedKey).Map<ConfigDto>();
    }

    /// <summary>
    /// 异步根据键查询第一个或者默认值
    /// </summary>
    /// <param name="key">键</param>
    /// <returns>配置数据传输对象</returns>
    public async Task<ConfigDto?> FirstOrDefaultByKeyAsync(string key)
    {
        string normalizedKey = key.ToUpperInvariant();
        // Same case-insensitive match as FirstOrDefaultByKey, awaited.
        return (await Repository.Set().AsNoTracking().FirstOrDefaultAsync(e => e.Key.ToUpper() == normalizedKey).ConfigureAwait(false)).Map<ConfigDto>();
    }

    /// <summary>
    /// 是否存在键
    /// </summary>
    /// <param name="key">键</param>
    /// <returns>是否存在</returns>
    public bool AnyKey(string key)
    {
        string normalizedKey = key.ToUpperInvariant();
        // Same matching rule as FirstOrDefaultByKey, but only reports whether a row exists.
        return Repository.Set().AsNoTracking().Any(e => e.Key.ToUpper() == normalizedKey);
    }

    /// <summary>
    /// 异步是否存在键
    /// </summary>
    /// <param name="key">键</param>
    /// <returns>是否存在</returns>
    public async Task<bool> AnyKeyAsync(string key)
    {
        string normalizedKey = key.ToUpperInvariant();
        return await Repository.Set().AsNoTracking().AnyAsync(e => e.Key.ToUpper() == normalizedKey).ConfigureAwait(false);
    }
}
