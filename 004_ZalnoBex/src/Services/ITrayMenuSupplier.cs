using ZalnoBex.Model;

namespace ZalnoBex.Services;

/// <summary>
/// Single source of truth for the tray-menu structure. <see cref="ITrayService"/> is
/// responsible for native rendering only, while implementers of this interface decide
/// what should be shown (e.g. only <c>Exit</c> when auto sync is active).
///
/// Implementations should NOT touch the native tray; they should only compute the
/// desired list of <see cref="TrayMenuItem"/> entries.
/// </summary>
public interface ITrayMenuSupplier
{
    /// <summary>
    /// Called whenever the menu must be recomputed, so return a fresh array that reflects the
    /// current state.
    /// </summary>
    TrayMenuItem[] GetMenuItems();
}

/// <summary>The menu shown before sign-in.</summary>
public interface IPreAuthTrayMenuSupplier : ITrayMenuSupplier
{
}

/// <summary>The menu shown to a signed-in user.</summary>
public interface IAuthorizedTrayMenuSupplier : ITrayMenuSupplier
{
}
