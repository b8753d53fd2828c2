/*
 * Presents an alert built from a payload of any type and awaits a boolean.
 */
using System.Threading.Tasks;

namespace talraRel
{
    public interface IDeviceAlertHandler
    {
        Task<bool> PresentAlert<AlertPayload>(AlertPayload payload);
    }
}
