/*
 * Exposes only Start and Stop for a background cache synchronisation service.
 */
namespace Garretor.Comms.CCLink
{
    public interface IMemoryCacheSyncService
    {
        void Start();

        void Stop();
    }
}
