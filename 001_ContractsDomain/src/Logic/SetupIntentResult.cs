/*
 * Carries a setup intent id, a client secret and an error string.
 */
namespace Contracts.Domain.Logic;

public class SetupIntentResult
{
    public string SetupIntentId { get; set; }
    public string ClientSecret { get; set; }
    public string Error { get; set; }
}
