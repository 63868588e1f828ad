/*
 * Who sent a message: system, user or AI; System is zero.
 */
namespace Contracts.Domain.Enums;

public enum SenderType
{
    System,
    User,
    AI
}
