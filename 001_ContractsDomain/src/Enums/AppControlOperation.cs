/*
 * Three app control operations: start, stop and a status query.
 */
namespace Contracts.Domain.Enums;

public enum AppControlOperation
{
    Start,
    Stop,
    GetStatus
}
