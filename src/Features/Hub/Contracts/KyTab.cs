/*
 * Handle returned by KyHub.AddTab, which fills in its properties. Refresh asks HubHost to refresh
 * the tab named by its GUID and id.
 */
using FenriRo.Common;
using FenriRo.Features.Hub.Infrastructure;

namespace FenriRo.Features.Hub.Contracts
{
    public sealed class KyTab
    {
        public string ModGuid { get; internal set; }
        public string Id { get; internal set; }
        public string Title { get; internal set; }
        public int Order { get; internal set; }

        public void Refresh()
        {
            ModLog.Verbose("KyHub: Refresh " + ModGuid + " / " + Id);
            HubHost.Refresh(ModGuid, Id);
        }
    }
}
