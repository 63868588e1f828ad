/*
 * Request to upload files into a target directory of a named project. Each file carries its name,
 * its content encoded as base64 text and an optional content type.
 */
namespace Contracts.Dto;

public class UploadAttachmentsRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string TargetDirectory { get; set; } = string.Empty;
    public List<UploadFileItemDto> Files { get; set; } = new();
}

public class UploadFileItemDto
{
    public string FileName { get; set; } = string.Empty;
    /// <summary>
    /// Base64 text; decoding it gives the raw bytes of the file.
    /// </summary>
    public string Base64Content { get; set; } = string.Empty;
    public string? ContentType { get; set; }
}
