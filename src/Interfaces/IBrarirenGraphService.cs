/*
 * Fetches asset data as a JSON document for string or integer ids. The webhook reads data.assets
 * from the result, and permanent defaults to true.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Brariren.Optimizely.Plugin.Interfaces;

public interface IBrarirenGraphService
{
    Task<JsonDocument> GetAssetsAsync(IEnumerable<string> ids,
        bool permanent = true,
        CancellationToken ct = default);
    
    Task<JsonDocument> GetAssetsAsync(IEnumerable<int> ids,
        bool permanent = true,
        CancellationToken ct = default);
}
