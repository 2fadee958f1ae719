/*
 * Declares a cache-facing data service whose generic reads take a cache key string and a refresh
 * flag that defaults to false. Its audit base is bound to the shared AuditEntity and AuditDto
 * types, and it exposes an IConfigService property. List and single-item reads pair a Dto type
 * constrained to BaseDto with an Entity type constrained to BaseEntity.
 */
using Common.Frame.Contexts;
using Common.Frame.Services.Frame.Interfaces;
using Common.Service.Dtos;
using Common.Service.Entities;
using Common.Service.Services.Interfaces;
using System.Linq.Expressions;

namespace Common.Frame.Services.Cache.Interfaces;

public interface IDataService : IAuditService<FrameContext, AuditEntity, AuditDto>
{
    IConfigService ConfigService { get; }

    /// <summary>
    /// The filter expression is written against the Dto type; Entity appears only as a type
    /// argument.
    /// </summary>
    List<Dto> GetToList<Dto, Entity>(string cacheKey, Expression<Func<Dto, bool>> whereExpressionDto, bool refresh = false) 
        where Dto : BaseDto
        where Entity : BaseEntity;

    Task<List<Dto>> GetToListAsync<Dto, Entity>(string cacheKey, Expression<Func<Dto, bool>> whereExpressionDto, bool refresh = false) 
        where Dto : BaseDto
        where Entity : BaseEntity;

    Dto GetFirstOrDefault<Dto, Entity>(string cacheKey, Expression<Func<Dto, bool>> whereExpressionDto, bool refresh = false) 
        where Dto : BaseDto
        where Entity : BaseEntity;

    Task<Dto> GetFirstOrDefaultAsync<Dto, Entity>(string cacheKey, Expression<Func<Dto, bool>> whereExpressionDto, bool refresh = false) 
        where Dto : BaseDto
        where Entity : BaseEntity;

    /// <summary>
    /// Config reads only require a Dto with a parameterless constructor, with no BaseDto
    /// constraint.
    /// </summary>
    Dto GetConfigToDto<Dto>(string cacheKey, bool refresh = false) where Dto : new();

    Task<Dto> GetConfigToDtoAsync<Dto>(string cacheKey, bool refresh = false) where Dto : new();

    /// <summary>
    /// Takes both a cacheKey and a configKey and returns a single string.
    /// </summary>
    string GetConfigToValue(string cacheKey, string configKey, bool refresh = false);

    Task<string> GetConfigToValueAsync(string cacheKey, string configKey, bool refresh = false);
}
