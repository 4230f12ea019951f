/*
 * Sets the tray menu to the pre-auth supplier's items on any event of type T, fetching them fresh
 * each time. It differs from the authorized menu callback only in which supplier it reads.
 */
using ZenmeBex.Event;
using ZalnoBex.Services;

namespace ZalnoBex.Callbacks.Impl
{
    public class SetMenuPreAuthCallback<T> : ICallback<T> where T : IEvent
    {
        private readonly ITrayService _trayService;
        private readonly IPreAuthTrayMenuSupplier _menuSupplier;

        public SetMenuPreAuthCallback(ITrayService trayService, IPreAuthTrayMenuSupplier menuSupplier)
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
