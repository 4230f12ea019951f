/*
 * Hands out GdPicture document analyzers only after Authorize has registered a license key. The
 * flag it sets is static, so one call unlocks every factory instance in the process, and until
 * then CreateAnalyzerAsync throws DocumentAnalyzerNotAuthorizedException.
 */
using ZenmeBex.Helper.Accounting;

namespace ZalnoBex.Helpers.Accounting;

public sealed class GdPictureDocumentAnalyzerFactory : IServiceDocumentAnalyzerFactory, IDocumentAnalyzerFactory
{
    private static bool _didInitialize;

    public async ValueTask<IDocumentAnalyzer> CreateAnalyzerAsync(CancellationToken cancellationToken = default)
    {
        if (!_didInitialize)
        {
            throw new DocumentAnalyzerNotAuthorizedException();
        }

        return new GdPictureDocumentAnalyzer();
    }

    public void Authorize(string authorizationToken)
    {
        var licenseManager = new GdPicture14.LicenseManager();
        licenseManager.RegisterKEY(authorizationToken);
        _didInitialize = true;
    }
}
