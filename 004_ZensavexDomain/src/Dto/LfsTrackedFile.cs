/*
 * Record holding an object id, a single-character flag and a path.
 */
namespace Zensavex.Domain.Dto;

public record LfsTrackedFile(string ObjectId, char Flag, string Path);
