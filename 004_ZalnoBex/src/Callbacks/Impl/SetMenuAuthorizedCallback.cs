/*
 * Replaces the tray menu with the authorized supplier's items whenever an event of type T arrives.
 * The items are fetched fresh on each call and handed whole to the tray service.
 */
using ZenmeBex.Event;
using ZalnoBex.Services;

namespace ZalnoBex.Callbacks.Impl
{
    public class SetMenuAuthorizedCallback<T> : ICallback<T> where T : IEvent
    {
        private readonly ITrayService _trayService;
        private readonly IAuthorizedTrayMenuSupplier _menuSupplier;

        public SetMenuAuthorizedCallback(ITrayService trayService, IAuthorizedTrayMenuSupplier menuSupplier)
        {
            _trayService = trayService;
            _menuSupplier = menuSupplier;
        }

        public void Callback(T eventObj)
        {
            var items = _menuSupplier.GetMenuItems();
            _trayService.SetMenuItems(items);
        }
    }
}
