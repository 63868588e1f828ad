/*
 * Declares two enums: primitive value kinds, with None at zero, and contract kinds.
 */
namespace Contracts.Domain.Logic.SemanticModel;

public enum PrimitiveType
	{
		None,
		String,
		Int,
		Bool,
		Double,
		DateTime,
		Guid
	}

	public enum ContractType
	{
		Database,
		Logic,
		Dto,
		Enum
	}
