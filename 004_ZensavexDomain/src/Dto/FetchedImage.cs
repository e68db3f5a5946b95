/*
 * Pairs a fetched image's source URL and bytes with its fetch outcome.
 */
using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Dto;

public record FetchedImage(
    string SourceUrl, byte[] Content, string? Extension, ImageFetchOutcome Outcome);
