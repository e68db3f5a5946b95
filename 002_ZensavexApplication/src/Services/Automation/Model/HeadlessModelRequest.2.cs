using System;

namespace Zensavex.Application.Services.Automation.Model;

/// <summary>
/// One stateless headless model request: a system-level instruction set, a single turn, and a
/// JSON schema for the reply.
/// </summary>
/// <param name="Instructions">The system-level guidance text.</param>
/// <param name="Prompt">The single user turn.</param>
/// <param name="ResponseSchemaJson">The JSON schema for the reply.</param>
/// <param name="Timeout">The timeout budget for this invocation.</param>
/// <param name="Purpose">An optional caller label.</param>
public sealed record HeadlessModelRequest(
	string Instructions,
	string Prompt,
	string ResponseSchemaJson,
	TimeSpan Timeout,
	string? Purpose = null);
