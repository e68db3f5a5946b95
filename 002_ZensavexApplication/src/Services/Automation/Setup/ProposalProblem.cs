using YamlDotNet.RepresentationModel;
using Zensavex.Application.Dto.Automation;
using Zensavex.Domain.Automation;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>One problem met while checking what the officer proposed, located in his YAML.</summary>
public sealed record ProposalProblem(int? Line, string? NodeId, string Message);
