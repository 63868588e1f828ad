/*
 * Categories of chat failure, mostly on the provider side, numbered explicitly from 1, so no
 * member has the value 0 that default(ChatErrorType) yields.
 */
namespace Contracts.Domain.Enums;

public enum ChatErrorType
{
    InvalidRequest = 1,
    ProviderConfiguration = 2,
    ProviderAuthentication = 3,
    ProviderPermissionDenied = 4,
    ProviderNotFound = 5,
    ProviderRateLimited = 6,
    ProviderTimeout = 7,
    ProviderUnavailable = 8,
    AttachmentUnavailable = 9,
    InvalidAttachment = 10,
    ContentFiltered = 11,
    ResponseIncomplete = 12,
    InvalidToolRequest = 13,
    InvalidProviderResponse = 14,
    ProviderError = 15,
    AgentTimeout = 16
}
