/*
 * Record holds a signing flag with optional key and format strings.
 */
namespace Zensavex.Domain.Dto;

public record SigningConfig(bool Sign, string? Key, string? Format);
