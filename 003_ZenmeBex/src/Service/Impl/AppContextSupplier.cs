/*
 * Supplies the application context, building a new AppContext instance on every call.
 */
using ZenmeBex.Model;
using ZenmeBex.Model.Impl;

namespace ZenmeBex.Service.Impl;

/// <summary>
/// IAppContextSupplier implementation
/// </summary>
public class AppContextSupplier : IAppContextSupplier
{
    public IAppContext GetAppContext() => new ZenmeBex.Model.Impl.AppContext();

}
