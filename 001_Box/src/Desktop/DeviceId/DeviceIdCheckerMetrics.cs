/*
 * Abstract sink for the events that DeviceIdChecker.RecordDelayedMetrics emits after a check: new
 * ID, changed ID, error tag and skip because of a newer version. Each event also receives the
 * compiler-supplied caller file path.
 */
using System.Runtime.CompilerServices;

namespace Box.Desktop.DeviceId
{
    public abstract class DeviceIdCheckerMetrics
    {
        public abstract void RecordNewDeviceIdCreated([CallerFilePath] string filePath = null);

        public abstract void RecordDeviceIdChanged(string oldDeviceId, [CallerFilePath] string filePath = null);

        public abstract void RecordDeviceIdGeneratorError(string errorInfo, [CallerFilePath] string filePath = null);

        public abstract void RecordCheckSkippedNewerVersionFound([CallerFilePath] string filePath = null);
    }
}
