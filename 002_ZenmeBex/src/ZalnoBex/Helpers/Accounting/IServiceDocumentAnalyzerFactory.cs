using ZenmeBex.Helper.Accounting;

namespace ZalnoBex.Helpers.Accounting;

/// <summary>The worker's document analyzer, usable once its licence is accepted.</summary>
public interface IServiceDocumentAnalyzerFactory : IDocumentAnalyzerFactory
{
    void Authorize(string authorizationToken);
}
