/*
 * Three kinds of proposal change; an unset value reads Added.
 */
namespace Zensavex.Application.Services.Automation.Setup;

public enum WorkflowProposalChangeKind { Added, Removed, Changed }
