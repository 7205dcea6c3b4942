namespace CampusErrand.Services;

using Microsoft.Extensions.Caching.Distributed;

public interface IRedisCacheService
{
    Task SetStringAsync(string key, string value);

    Task<string?> GetStringAsync(string key);
}

/// <summary>
/// Strings on the Redis server, through the distributed cache. It connects on first use, so it is
/// built even while Redis is down.
/// </summary>
public class RedisCacheService(IDistributedCache cache) : IRedisCacheService
{
    public Task SetStringAsync(string key, string value) => cache.SetStringAsync(key, value);

    public Task<string?> GetStringAsync(string key) => cache.GetStringAsync(key);
}
