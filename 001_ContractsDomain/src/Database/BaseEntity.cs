/*
 * Base type giving each entity a Guid Id, newly generated per instance.
 */
using System;

namespace Contracts.Domain.Database;

public abstract class BaseEntity()
{
    public Guid Id { get; set; } = Guid.NewGuid();      
}
