/*
 * A secret record holding its decrypted value together with its id, name, description, and
 * creation and update times.
 */
using System;

namespace Contracts.Domain.Logic;

public class DecryptedSecret
{
    public Guid Id { get; set; }
    public string Name { get; set; } = null!;
    public string Description { get; set; } = null!;
    public string DecryptedSecretValue { get; set; } = null!;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
