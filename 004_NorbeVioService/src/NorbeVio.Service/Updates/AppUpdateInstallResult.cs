/*
 * Holds an install attempt's outcome: a success flag, an optional error code and optional
 * installation details.
 */
using NorbeVio.Shared.Models;

namespace NorbeVio.Service.Updates;

public sealed record AppUpdateInstallOperationResult(
    bool Success,
    string? ErrorCode,
    AppUpdateInstallationInfo? Installation);
