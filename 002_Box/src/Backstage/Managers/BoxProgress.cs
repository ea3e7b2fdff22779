/*
 * Reports integer progress by raising ProgressChangedHandler with the value as the progress
 * percentage; with no handler attached, nothing happens.
 */
using System.ComponentModel;

namespace Box.Backstage.Managers
{
    using Box.FileSharing;

    public class BoxProgress : IBoxProgress<int>
    {
        public event ProgressChangedEventHandler ProgressChangedHandler;

        public void Report(int value)
        {
            ProgressChangedHandler?.Invoke(this, new ProgressChangedEventArgs(value, null));
        }
    }
}
