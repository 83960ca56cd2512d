// Stand-in for iikoFront's screens and receipt printer (the host side): no UI here, the cashier confirms.
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Stubs.Front
{
    public sealed class ViewManager : IViewManager
    {
        private readonly Front _front;

        public ViewManager(Front front)
        {
            _front = front;
        }

        public ICredentials ShowCheckPermissionPopup(string permissionCode, bool allowCurrentUser, string message)
        {
            var cashier = _front.Cashier;
            _front.Info($"Permission popup '{permissionCode}': confirmed by {cashier.Name}");
            return new Credentials(cashier);
        }
    }

    public sealed class ReceiptPrinter : IReceiptPrinter
    {
    }
}
