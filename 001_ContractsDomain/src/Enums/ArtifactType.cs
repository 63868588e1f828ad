/*
 * Kinds of artifact, numbered implicitly from 0 in declaration order.
 */
namespace Contracts.Domain.Enums;

public enum ArtifactType
{
	View,
	Component,
	Store,
	Manager,
	Engine,
	Accessor,
	BackendUtility,
	FrontendUtility,
	DatabaseContract,
	Enum,
	LogicContract,
	Dto,
}
