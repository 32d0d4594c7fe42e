/*
 * A login outcome where a null failure reason means success; Success carries status code zero.
 */
namespace Drametia.Services;

public readonly record struct LoginResult(LoginFailureReason? Failure, int StatusCode)
{
    public bool IsSuccess => !Failure.HasValue;

    public static readonly LoginResult Success = new(null, 0);
}
