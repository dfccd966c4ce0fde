/*
 * Immutable outcome of a gaming operation: success flag, message and changed-setting count.
 */
namespace SafeSweep.Models;

public sealed record GamingOperationResult(bool Success, string Message, int ChangedSettings);
