/*
 * Inputs for cloning a repository; Name is nullable and Branch optional.
 */
namespace Zensavex.Application.Dto;

public record CloneRepositoryRequest(
    string Url,
    string ParentDirectory,
    string? Name,
    string? Branch = null);
