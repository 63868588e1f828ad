/*
 * Kinds of contract, with Unknown as the zero default value.
 */
namespace Contracts.Domain.Enums;

public enum ContractKind
{
    Unknown,
    Database,
    Logic,
    Dto
}
