/*
 * One setting row: a required key, its value as JSON, and an update time defaulting to creation.
 */
namespace Zensavex.Domain.Entities;

public class Setting
{
    public required string Key { get; set; }

    public required string ValueJson { get; set; }

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
