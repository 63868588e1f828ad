/*
 * Exception for project deletion failures, optionally wrapping an inner exception.
 */
namespace Contracts.Domain.Exceptions;

public class DeleteProjectException(string message, Exception? innerException = null)
    : Exception(message, innerException);
