/*
 * Serves read-mostly data through an IDistributedCache that sits in front of two sources: entity
 * queries returned as DTOs from the inherited Set<Dto, Entity>(), and system settings read through
 * IConfigService. Every getter follows the same cache-aside path: unless refresh is true, it
 * returns the cached value when one is present, and otherwise it loads from the source and writes
 * the result back under the caller's cacheKey. Each method has a synchronous and an async twin
 * with matching cache behaviour. List and settings-DTO results are cached even when empty. Single
 * items and single setting values are cached only when found, and a refresh that finds nothing
 * removes the stale entry.
 */
using Common.AspNetCore.Extensions;
using Common.EntityFramework.Services.Interfaces;
using Common.Frame.Services.Frame;
using Common.Frame.Services.Frame.Interfaces;
using FluentValidation;
using Common.NETCore.Extensions;
using Common.Service.Services.Interfaces;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Common.Frame.Contexts;
using Common.Frame.Dtos.Frame;
using Common.Frame.Entities.Frame;
using Common.Service.Dtos;
using Common.Service.Entities;
using Common.Service.Service;
using System.Collections.Generic;
using System;
using System.Linq.Expressions;
using Common.Frame.Services.Cache.Interfaces;

namespace Common.Frame.Services.Cache;

/// <summary>
/// Derives from AuditService over FrameContext audit records, which supplies the Set&lt;Dto,
/// Entity&gt;() query source. Cache keys are always chosen by the caller, so two calls that share a
/// key share one cached value, whatever their filters are.
/// </summary>
public class DataService(IRepository<FrameContext, AuditEntity> repository, IValidator<AuditDto> validator, IDistributedCache distributedCache, IConfigService configService)
    : AuditService<FrameContext, AuditEntity, AuditDto>(repository, validator), IDataService
{
    /// <summary>
    /// The only store that every getter below reads and writes.
    /// </summary>
    private readonly IDistributedCache _cache = distributedCache;
    /// <summary>
    /// The source for the settings methods; unlike the cache, it is exposed publicly.
    /// </summary>
    public IConfigService ConfigService { get; } = configService;

    #region data

    /// <summary>
    /// 取得資料, 避免內容經常變動
    /// </summary>
    /// <param name="cacheKey"></param>
    /// <param name="whereExpressionDto"></param>
    /// <param name="refresh"></param>
    /// <typeparam name="Dto"></typeparam>
    /// <typeparam name="Entity"></typeparam>
    /// <returns></returns>
    public List<Dto> GetToList<Dto, Entity>(string cacheKey, Expression<Func<Dto, bool>> whereExpressionDto, bool refresh = false)
        where Dto : BaseDto
        where Entity : BaseEntity
    {
        // refresh skips only the read, not the write, so a forced call both queries the database
        // and overwrites the entry.
        if (!refresh)
        {
            var dataCache = _cache.Get<List<Dto>>(cacheKey);
            if (dataCache != null)
                return dataCache;
        }

        var data = Set<Dto, Entity>().Where(whereExpressionDto).ToList();
        // An empty list is not null, so once cached it passes the null check above on later calls.
        // For example, a filter that matches zero rows costs one query and is then served from the
        // cache until refresh is passed.
        _cache.Set(cacheKey, data);  //不論有沒有資料都要寫回快取
        return data;
    }

    /// <summary>
    /// 取得資料, 避免內容經常變動
    /// </summary>
    /// <param name="cacheKey"></param>
    /// <param name="whereExpressionDto"></param>
    /// <param name="refresh"></param>
    /// <typeparam name="Dto"></typeparam>
    /// <typeparam name="Entity"></typeparam>
    /// <returns></returns>
    public async Task<List<Dto>> GetToListAsync<Dto, Entity>(string cacheKey, Expression<Func<Dto, bool>> whereExpressionDto, bool refresh = false)
        where Dto : BaseDto
        where Entity : BaseEntity
    {
        if (!refresh)
        {
            var dataCache = await _cache.GetAsync<List<Dto>>(cacheKey).ConfigureAwait(false);
            if (dataCache != null)
                return dataCache;
        }

        // Mirrors GetToList: ToListAsync runs the query on the database, and an empty result is
        // cached in the same way so that later calls skip the query.
        var result = await Set<Dto, Entity>().Where(whereExpressionDto).ToListAsync().ConfigureAwait(false);
        await _cache.SetAsync(cacheKey, result).ConfigureAwait(false);  //不論有沒有資料都要寫回快取

        return result;
    }

    /// <summary>
    /// 取得資料, 避免內容經常變動
    /// </summary>
    /// <param name="cacheKey"></param>
    /// <param name="whereExpressionDto"></param>
    /// <param name="refresh"></param>
    /// <typeparam name="Dto"></typeparam>
    /// <typeparam name="Entity"></typeparam>
    /// <returns></returns>
    public Dto GetFirstOrDefault<Dto, Entity>(string cacheKey, Expression<Func<Dto, bool>> whereExpressionDto, bool refresh = false)
        where Dto : BaseDto
        where Entity : BaseEntity
    {
        if (!refresh)
        {
            var dataCache = _cache.Get<Dto>(cacheKey);
            if (dataCache != null)
                return dataCache;
        }

        // Null means no row matched. On a normal miss nothing was cached to begin with, so nothing
        // needs removing. Only a refresh can meet an old entry that must now go; otherwise a
        // deleted row would keep being served.
        var data = Set<Dto, Entity>().FirstOrDefault(whereExpressionDto);
        //FirstOrDefault預設值為null
        if (data != null)
            _cache.Set(cacheKey, data);
        else if (refresh)
            _cache.Remove(cacheKey);

        return data;
    }

    /// <summary>
    /// 取得資料, 避免內容經常變動
    /// </summary>
    /// <param name="cacheKey"></param>
    /// <param name="whereExpressionDto"></param>
    /// <param name="refresh"></param>
    /// <typeparam name="Dto"></typeparam>
    /// <typeparam name="Entity"></typeparam>
    /// <returns></returns>
    public async Task<Dto> GetFirstOrDefaultAsync<Dto, Entity>(string cacheKey, Expression<Func<Dto, bool>> whereExpressionDto, bool refresh = false)
        where Dto : BaseDto
        where Entity : BaseEntity
    {
        if (!refresh)
        {
            var dataCache = await _cache.GetAsync<Dto>(cacheKey).ConfigureAwait(false);
            if (dataCache != null)
                return dataCache;
        }

        // Same rule as GetFirstOrDefault: a miss is never cached, so an absent row is looked up
        // again on every call until it exists.
        var result = await Set<Dto, Entity>().FirstOrDefaultAsync(whereExpressionDto).ConfigureAwait(false);
        //FirstOrDefaultAsync預設值為null
        if (result != null)
            await _cache.SetAsync(cacheKey, result).ConfigureAwait(false);
        else if (refresh)
            await _cache.RemoveAsync(cacheKey).ConfigureAwait(false);

        return result;
    }
    #endregion

    #region config

    /// <summary>
    /// 取得系統設定
    /// </summary>
    /// <param name="cacheKey"></param>
    /// <param name="refresh"></param>
    /// <typeparam name="Dto"></typeparam>
    /// <returns></returns>
    public Dto GetConfigToDto<Dto>(string cacheKey, bool refresh = false) where Dto : new()
    {
        if (!refresh)
        {
            // The entry is read as a raw string and parsed with JsonTo. If parsing yields null,
            // the method falls through and rebuilds the DTO from settings, as if the entry were
            // missing.
            var dataCacheString = _cache.GetString(cacheKey);
            if (dataCacheString != null)
            {
                var dataCache = dataCacheString.JsonTo<Dto>();
                if (dataCache != null)
                    return dataCache;
            }
        }

        // Only settings whose Key is in ConfigValues<Dto>.Keys are loaded, and ToDto maps them
        // onto a Dto. The result is written back without a null check, even if no key matched.
        var keys = ConfigValues<Dto>.Keys;
        var data = ConfigValues<Dto>.ToDto(ConfigService.ToList(e => keys.Contains(e.Key)));
        _cache.Set(cacheKey, data); //不論有沒有資料都要寫回快取

        return data;
    }

    /// <summary>
    /// 取得系統設定
    /// </summary>
    /// <param name="cacheKey"></param>
    /// <param name="refresh"></param>
    /// <typeparam name="Dto"></typeparam>
    /// <returns></returns>
    public async Task<Dto> GetConfigToDtoAsync<Dto>(string cacheKey, bool refresh = false) where Dto : new()
    {
        if (!refresh)
        {
            var dataCacheString = await _cache.GetStringAsync(cacheKey).ConfigureAwait(false);
            if (dataCacheString != null)
            {
                var dataCache = dataCacheString.JsonTo<Dto>();
                if (dataCache != null)
                    return dataCache;
            }
        }

        var keys = ConfigValues<Dto>.Keys;
        // Async form of the same filter: the matching settings are fetched first and mapped to the
        // DTO afterwards.
        var data = await ConfigService.ToListAsync(e => keys.Contains(e.Key)).ConfigureAwait(false);
        var result = ConfigValues<Dto>.ToDto(data);
        await _cache.SetAsync(cacheKey, result).ConfigureAwait(false); //不論有沒有資料都要寫回快取

        return result;
    }
    #endregion

    #region string value
    /// <summary>
    /// 取得系統設定
    /// </summary>
    /// <param name="cacheKey"></param>
    /// <param name="configKey"></param>
    /// <param name="refresh"></param>
    /// <returns></returns>
    public string GetConfigToValue(string cacheKey, string configKey, bool refresh = false)
    {
        if (!refresh)
        {
            // The setting's value is cached as a plain string, so a hit is returned without any
            // parsing.
            var dataCache = _cache.GetString(cacheKey);
            if (dataCache != null)
                return dataCache;
        }

        var dto = ConfigService.FirstOrDefaultByKey(configKey);
        // result is null when no setting has configKey or when that setting's Value is null;
        // either way nothing is cached.
        var result = dto?.Value;    //return null
        if (result != null)
            _cache.SetString(cacheKey, result);
        else if (refresh)
            _cache.Remove(cacheKey);

        return result;
    }

    /// <summary>
    /// 取得系統設定
    /// </summary>
    /// <param name="cacheKey"></param>
    /// <param name="configKey"></param>
    /// <param name="refresh"></param>
    /// <returns></returns>
    public async Task<string> GetConfigToValueAsync(string cacheKey, string configKey, bool refresh = false)
    {
        if (!refresh)
        {
            var dataCache = await _cache.GetStringAsync(cacheKey).ConfigureAwait(false);
            if (dataCache != null)
                return dataCache;
        }

        // Mirrors GetConfigToValue: a found value is stored with SetStringAsync, and a refresh
        // that finds nothing removes the old entry so that a deleted setting stops being returned.
        var dto = await ConfigService.FirstOrDefaultByKeyAsync(configKey).ConfigureAwait(false);
        var result = dto?.Value;    //return null
        if (result != null)
            await _cache.SetStringAsync(cacheKey, result).ConfigureAwait(false);
        else if (refresh)
            await _cache.RemoveAsync(cacheKey).ConfigureAwait(false);

        return result;
    }
    #endregion
}
