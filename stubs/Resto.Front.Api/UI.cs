// Stand-in for the iikoFront API (Resto.Front.Api): the front's screens as the plug-in uses them.
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        ICredentials ShowCheckPermissionPopup(string permissionCode, bool allowCurrentUser, string message);
    }
}

namespace Resto.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext
    {
    }
}
