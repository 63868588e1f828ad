/*
 * Pairs a notice key with an integer version, which is zero when unset.
 */
namespace Contracts.Dto;

public class MigrationNoticeDto
{
    public int Version { get; set; }
    public string Key { get; set; } = string.Empty;
}
