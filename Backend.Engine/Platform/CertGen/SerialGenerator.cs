using Shared.Database;

namespace Backend.Engine.Platform.CertGen;

/// <summary>
/// Device serials in the form FUN1500-000001-2025-04-23: a running number kept in app.db, and the
/// day it was given out.
/// </summary>
public sealed class SerialGenerator : ISerialGenerator
{
    private readonly AppDb _appDb;

    public SerialGenerator(AppDb appDb)
    {
        _appDb = appDb;
    }

    public string Allocate()
    {
        long number = _appDb.IncrementCounter("DeviceSerial");
        // Written at once, so a number given out is never given again after a restart.
        _appDb.SaveChangesToFile();
        return $"FUN1500-{number:D6}-{DateTime.Now:yyyy-MM-dd}";
    }
}
