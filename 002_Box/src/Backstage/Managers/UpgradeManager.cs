/*
 * Keeps the Box client service given to its constructor and looks up the login view manager from
 * the service locator each time that property is read.
 */
using Box.Backstage.Services;
using Box.FileSharing;

namespace Box.Backstage.Managers
{
    internal class UpgradeManager
    {
        private readonly IBoxClientService clientService;

        private ILoginViewManager LoginViewManager => ServiceLocator.Instance.GetService<ILoginViewManager>();

        public UpgradeManager(IBoxClientService clientService)
        {
            this.clientService = clientService;
        }
    }
}
