/*
 * Declares the configuration service contract over ConfigEntity and ConfigDto, adding lookups by a
 * string key: one returns a ConfigDto and one returns a bool, each in a sync and an async form.
 */
using Common.Frame.Contexts;
using Common.Frame.Dtos.Frame;
using Common.Frame.Entities.Frame;
using Common.Service.Services.Interfaces;

namespace Common.Frame.Services.Frame.Interfaces;

public interface IConfigService : IAuditService<FrameContext, ConfigEntity, ConfigDto>
{
    ConfigDto FirstOrDefaultByKey(string key);

    Task<ConfigDto> FirstOrDefaultByKeyAsync(string key);

    bool AnyKey(string key);

    Task<bool> AnyKeyAsync(string key);
}
