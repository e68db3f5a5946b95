/*
 * File: Zensavex.Application/Services/Automation/Model/HeadlessModelRequest.cs
 *
 * Purpose:
 *     One headless model call — the port the execution engine uses to ask a
 *     harness for structured output.
 *
 * Responsibilities:
 *     - carry the fixed Instructions and per-call Prompt separately,
 *     - carry the response schema as JSON Schema text,
 *     - carry the timeout.
 *
 * Non-responsibilities / avoid:
 *     - do not resolve an endpoint here — the harness to use is bound before
 *       this request is built.
 *
 * Key invariants / contracts:
 *     - responseSchemaJson is not validated as JSON Schema here; validating
 *       the returned output against the schema is the caller's concern after
 *       the call returns.
 */
namespace Zensavex.Application.Services.Automation.Model;

/// <summary>The engine's call to the model port.</summary>
/// <param name="Instructions">
/// Harness instructions that precede the conversation and persist across turns.
/// </param>
/// <param name="Prompt">
/// The per-call conversation.
/// </param>
/// <param name="ResponseSchemaJson">
/// JSON Schema text describing the expected structured output. The adapter
/// passes it toward the backend; semantic validity of the returned output
/// remains the caller's concern to validate.
/// </param>
/// <param name="Timeout">
/// Time allowed for the model call.
/// </param>
/// <param name="Purpose">
/// Optional call classification, carried for session labelling and
/// observability.
/// </param>
/// <param name="External">
/// Requests external providers rather than the harness's configured backend.
/// </param>
/// <param name="Harness">
/// A harness id or versioned method id, bound before model requests execute.
/// </param>
/// <param name="Engine">
/// Display pairing only, never the resolution key.
/// </param>
/// <param name="Model">
/// The resolved model id.
/// </param>
/// <param name="ClaudeConfigDir">
/// The harness's per-provider config directory.
/// </param>
public sealed record HeadlessModelRequest(string Instructions, string Prompt, string ResponseSchemaJson, TimeSpan Timeout, string? Purpose = null, bool External = false, string? Harness = null, string? Engine = null, string? Model = null, string? ClaudeConfigDir = null);
