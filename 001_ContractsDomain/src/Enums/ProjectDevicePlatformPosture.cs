/*
 * Target device posture: mobile, desktop or both; Mobile is the zero default.
 */
namespace Contracts.Domain.Enums;

public enum ProjectDevicePlatformPosture
{
    Mobile,
    Desktop,
    Both
}
