using System;
using System.Threading.Tasks;
using Windows.Media.Casting;
using WelnoVik;

namespace ScorpioPlayer2027.Services;

/// <summary>
/// Resolves a browsed source item into what a cast needs: the address the casting device plays
/// and the device itself, found through Windows' own casting API.
/// </summary>
public static class ScorpioPlayer2027SourceAccessor
{
    /// <summary>A casting device the player can connect to.</summary>
    public sealed class CastServer
    {
        private readonly CastingDevice _device;
        public CastServer(CastingDevice device) { _device = device; }
        public CastingConnection CreateConnection() => _device.CreateCastingConnection();
    }

    /// <summary>
    /// An http(s) item address is played as it is; any other is resolved by the source's server
    /// layer. Throws when the address cannot be resolved or no casting device answers.
    /// </summary>
    public static async Task<(CastServer Server, Uri Playable)> ResolvePlayableAsync(ScorpioPlayer2027SourceItem item, ScorpioPlayer2027Source source)
    {
        if (!new ScorpioPlayer2027SourceManager().TryResolveStreamUrl(source, item, out var url, out _, out var error))
            throw new InvalidOperationException(string.IsNullOrEmpty(error) ? "no playable address for " + item.Name : error);
        var found = await Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(CastingDevice.GetDeviceSelector(CastingPlaybackTypes.Video));
        if (found.Count == 0) throw new InvalidOperationException("no casting device found");
        return (new CastServer(await CastingDevice.FromIdAsync(found[0].Id)), new Uri(url));
    }
}
