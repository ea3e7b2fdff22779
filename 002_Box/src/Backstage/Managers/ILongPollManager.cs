using System;
using System.Threading;
using System.Threading.Tasks;
using Box.FileSharing;

namespace Box.Backstage.Managers
{
    /// <summary>
    /// One long poll on the user's event stream, reporting the events that arrived.
    /// </summary>
    public interface ILongPollManager
    {
        event EventHandler<UserEvents> LongPollEventReceived;

        bool Initialize();

        Task<bool> Poll(CancellationToken cancellationToken);
    }
}
