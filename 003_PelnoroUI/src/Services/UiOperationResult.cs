/*
 * Carries the outcome of a UI operation: either success with a value, or a failure message with
 * validation errors, which are an empty list when none are given.
 */
using Pelnoro.Shared.Auth;

namespace Pelnoro.UI.Services;

public sealed record UiOperationResult<T>(
  bool Success,
  T? Value,
  string? ErrorMessage,
  IReadOnlyList<ApiValidationError> ValidationErrors )
{
  public static UiOperationResult<T> Ok( T value ) =>
    new( true, value, null, Array.Empty<ApiValidationError>() );
  public static UiOperationResult<T> Failed( string message, IReadOnlyList<ApiValidationError>? validationErrors = null ) =>
    new( false, default, message, validationErrors ?? Array.Empty<ApiValidationError>() );
}
