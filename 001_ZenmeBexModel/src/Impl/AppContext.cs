/*
 * Exposes the base URI, read afresh from CredentialManager each time BaseUri is read.
 */
namespace ZenmeBex.Model.Impl;

using JobSync.Core;

public class AppContext: IAppContext
{
	public Uri BaseUri => CredentialManager.BaseUri;
}
