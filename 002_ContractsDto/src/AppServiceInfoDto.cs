namespace Contracts.Dto;

/// <summary>
/// Same members as WebAppDto, which it extends: what the Azure SDK accessor reads of a web app.
/// </summary>
public class AppServiceInfoDto : WebAppDto
{
}
