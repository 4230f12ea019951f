using System.Runtime.CompilerServices;

namespace ZalnoBex.Helpers;

/// <summary>
/// 外部認証処理の結果を表す
/// </summary>
public readonly struct ExternalAuthResult
{
    /// <summary>
    /// 結果のステータス
    /// </summary>
    public ExternalAuthStatus Status { get; }

    /// <summary>
    /// メッセージ
    /// </summary>
    public string? Message { get; }

    /// <summary>
    /// 成功したか
    /// </summary>
    public bool IsSuccess => Status == ExternalAuthStatus.Success;

    /// <summary>
    /// キャンセルされたか
    /// </summary>
    public bool IsCanceled => Status == ExternalAuthStatus.Canceled;

    /// <summary>
    /// エラーが発生したか
    /// </summary>
    public bool IsError => Status == ExternalAuthStatus.Error;

    /// <summary>
    /// 外部認証処理の結果を初期化します。
    /// </summary>
    /// <param name="status">結果ステータス</param>
    /// <param name="message">メッセージ</param>
    public ExternalAuthResult(ExternalAuthStatus status, string? message = null)
    {
        // IsSuccess, IsCanceled and IsError all compare against this one value, so at most one of
        // them is true.
        Status = status;
        // Success() and Canceled() leave this null and only Failure() sets it, though the public
        // constructor takes a message with any status.
        Message = message;
    }

    /// <summary>
    /// 外部認証が成功した結果を返します。
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ExternalAuthResult Success() => new(ExternalAuthStatus.Success);

    /// <summary>
    /// 外部認証がキャンセルされた結果を返します。
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ExternalAuthResult Canceled() => new(ExternalAuthStatus.Canceled);

    /// <summary>
    /// エラーとして失敗した結果を返します。
    /// </summary>
    /// <param name="message">エラーメッセージ</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ExternalAuthResult Failure(string message) => new(ExternalAuthStatus.Error, message);
}
