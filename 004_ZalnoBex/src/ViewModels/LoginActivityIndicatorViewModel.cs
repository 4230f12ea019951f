/*
 * Stateless observable view model; the login activity popup binds to it.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalnoBex.ViewModels;

public sealed class LoginActivityIndicatorViewModel : ObservableObject
{
    public LoginActivityIndicatorViewModel() {}
}
