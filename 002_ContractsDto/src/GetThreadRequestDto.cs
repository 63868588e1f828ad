/*
 * Holds one optional thread id string, null when not supplied.
 */
namespace Contracts.Dto;

public class GetThreadRequestDto
{
    public string? ThreadId { get; set; }
}
