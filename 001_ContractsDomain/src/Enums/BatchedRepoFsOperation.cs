/*
 * File and directory operations on a repository, numbered implicitly from 0.
 */
namespace Contracts.Domain.Enums;

public enum BatchedRepoFsOperation
{
	AddDirectory,
	DeleteDirectory,
	AddFile,
	EditFile,
	ReplaceFile,
	DeleteFile,
	MoveFile,
	RenameFile,
	MoveDirectory,
	RenameDirectory
}
