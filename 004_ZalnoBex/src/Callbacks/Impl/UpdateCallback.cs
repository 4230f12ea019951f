/*
 * On an UpdateEvent, asks the update service whether an update is available, passing along whether
 * the user requested the check.
 */
using ZenmeBex.Event.Impl;
using ZenmeBex.Service;

namespace ZalnoBex.Callbacks.Impl
{
    public class UpdateCallback : ZenmeBex.Event.ICallback<UpdateEvent>
    {
        private readonly IUpdateService _updateService;

        public UpdateCallback(IUpdateService updateService)
        {
            _updateService = updateService;
        }

        public void Callback(UpdateEvent eventObj)
        {
            _updateService.CheckUpdateIsAvailable(eventObj.IsRequestedByUser);
        }
    }
}
