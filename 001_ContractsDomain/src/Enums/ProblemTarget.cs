/*
 * Which side a problem belongs to; Backend is the zero default.
 */
namespace Contracts.Domain.Enums;

public enum ProblemTarget
{
    Backend,
    Frontend
}
